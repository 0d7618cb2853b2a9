/*
 * Holds one wallet state and applies the rules for earning rewards, daily claims, shop and home
 * purchases, outfit changes and owner settings. The constructor validates its input and then keeps
 * `state.Copy()` rather than the object passed in. Validate also normalizes the object it checks,
 * by trimming the currency and turning null strings into defaults. The earning, buying and
 * equipping methods change State in place, and each one finishes its checks before it writes. The
 * Set and Configure methods instead build a validated candidate copy and assign it only on
 * success. Scrapbook memories are bits in Memories, with the day of each first unlock kept in
 * MemoryDays.
 */
using System;
using System.Globalization;

namespace ZalveRia {
  sealed class EconomyLedger {
    /// <summary>
    /// Upper bound for the balance, the totals and the counters; increments are clamped with
    /// Math.Min against it rather than allowed to exceed it.
    /// </summary>
    internal const long Limit = 1000000000000L;
    internal EconomyState State;
    /// <summary>
    /// Validate runs on the caller's object first, so that object is also trimmed and null-filled
    /// before the copy is taken.
    /// </summary>
    internal EconomyLedger(EconomyState state){ Validate(state); State=state.Copy(); }
    internal static void Validate(EconomyState s){
      // RewardedMoments is capped at 1023, which is ten bits, one for each moment from 1 to 10
      // that Complete tests.
      if(s==null||string.IsNullOrWhiteSpace(s.Currency)||s.Currency.Trim().Length>24||s.Balance<0||s.Balance>Limit||s.TotalEarned<0||s.TotalEarned>Limit||s.TotalSpent<0||s.TotalSpent>Limit||s.Interactions<0||s.Interactions>Limit||s.DailyClaims<0||s.DailyClaims>Limit||s.InteractionReward<0||s.InteractionReward>1000000||s.DailyReward<0||s.DailyReward>1000000||s.RewardedMoments<0||s.RewardedMoments>1023)throw new ArgumentException("Check the wallet settings and amounts.");
      LifeRules.Validate(s.Life);
      // Normalization comes after the range checks and writes back into the object being
      // validated.
      s.Currency=s.Currency.Trim();
      s.LastClaimDay=s.LastClaimDay??"";
      s.LastToken=s.LastToken??"";
      // An empty LastClaimDay means no claim yet; any valid day then compares greater in CanClaim.
      if(s.LastClaimDay.Length>0&&!ValidDay(s.LastClaimDay))throw new ArgumentException("The saved daily reward date is invalid.");
      // The six shop items map to six bits (0–63), and the eight memories map to eight bits
      // (0–255) with one MemoryDays entry each.
      if(s.ShopPrices==null||s.ShopPrices.Length!=6||s.ShopAvailable<0||s.ShopAvailable>63||s.OwnedItems<0||s.OwnedItems>63||s.Memories<0||s.Memories>255||s.PendingStyleReaction<0||s.PendingStyleReaction>5||s.MemoryDays==null||s.MemoryDays.Length!=8)throw new ArgumentException("Check the saved closet and scrapbook.");
      foreach(int c in s.ShopPrices) if(c<0||c>1000000) throw new ArgumentException("Item prices must be between 0 and 1,000,000.");
      for(int i=0;i<8;i++){
        s.MemoryDays[i]=s.MemoryDays[i]??"";
        if(s.MemoryDays[i].Length>0&&!ValidDay(s.MemoryDays[i]))throw new ArgumentException("A scrapbook date is invalid.");
      }
      s.FelixOutfit=s.FelixOutfit??"";
      s.RaviOutfit=s.RaviOutfit??"";
      s.FelixAccessory=s.FelixAccessory??"none";
      s.RaviAccessory=s.RaviAccessory??"none";
      // An accessory is only allowed once that character has an outfit.
      if((s.FelixOutfit.Length==0&&s.FelixAccessory!="none")||(s.RaviOutfit.Length==0&&s.RaviAccessory!="none"))throw new ArgumentException("Choose an outfit before an accessory.");
      if(s.FelixOutfit.Length>0)ClosetRules.RequireStyle(s,s.FelixOutfit,s.FelixAccessory);
      if(s.RaviOutfit.Length>0)ClosetRules.RequireStyle(s,s.RaviOutfit,s.RaviAccessory);
    }
    /// <summary>
    /// The fixed-width yyyy-MM-dd form is what lets CanClaim order days by ordinal string
    /// comparison.
    /// </summary>
    static bool ValidDay(string day){DateTime parsed;return DateTime.TryParseExact(day,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out parsed);}
    /// <summary>
    /// Sets the bit only if it is clear, so the day of the first unlock is kept and later calls
    /// leave it alone.
    /// </summary>
    void Unlock(int memory,string day){if(!ValidDay(day))throw new ArgumentException("Invalid calendar day.");if((State.Memories&(1<<memory))==0){State.Memories|=(1<<memory);State.MemoryDays[memory]=day;}}
    /// <summary>
    /// Grants the memories that depend only on counters, so calling it again changes nothing; the
    /// store calls it at load.
    /// </summary>
    internal void Reconcile(string day){
      if(State.Interactions>0)Unlock(0,day);
      if(State.Interactions>=100)Unlock(6,day);
      if(State.DailyClaims>=7)Unlock(7,day);
    }
    /// <summary>
    /// Pays only up to Limit: with Balance at Limit-5 and amount 20, paid is 5. The return value is
    /// what was actually credited.
    /// </summary>
    long Credit(int amount){long paid=Math.Min(amount,Limit-State.Balance);State.Balance+=paid;State.TotalEarned=Math.Min(Limit,State.TotalEarned+paid);return paid;}
    internal long Complete(string token,int moment){return Complete(token,moment,DateTime.Today.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture),State.Life.SnackKind);}
    internal long Complete(string token,int moment,string day){return Complete(token,moment,day,State.Life.SnackKind);}
    internal long Complete(string token,int moment,string day,int snack){
      // Returns 0 with no change for an empty token, a moment outside 1–10, a moment still locked,
      // or the same token as the previous call; only the last token is remembered.
      if(string.IsNullOrEmpty(token)||moment<1||moment>10||token==State.LastToken||!LifeRules.Unlocked(State.Interactions,moment))return 0;
      if(!ValidDay(day))throw new ArgumentException("Invalid calendar day.");
      if(snack<0||snack>2)throw new ArgumentException("Choose a known cookie flavor.");
      // The moment is recorded and counted even when its bit in RewardedMoments is clear; in that
      // case it simply pays 0.
      LifeRules.Record(State.Life,moment,snack);
      State.LastToken=token;State.Interactions=Math.Min(Limit,State.Interactions+1);
      Unlock(0,day);
      if(moment==2)Unlock(1,day);
      if(moment==5)Unlock(2,day);
      if(moment==4)Unlock(3,day);
      Reconcile(day);
      // Moment 3 tests bit 2 (value 4) of RewardedMoments.
      return (State.RewardedMoments&(1<<(moment-1)))!=0?Credit(State.InteractionReward):0;
    }
    /// <summary>
    /// True only when daily rewards are enabled and day is strictly later than the last claim, so a
    /// second claim on the same day is refused.
    /// </summary>
    internal bool CanClaim(string day){if(!ValidDay(day))throw new ArgumentException("Invalid calendar day.");return State.DailyEnabled&&string.CompareOrdinal(day,State.LastClaimDay)>0;}
    internal long Claim(string day){
      // -1 marks a refusal, separate from a credit of 0 when the reward is 0 or the balance is
      // already at Limit.
      if(!CanClaim(day))return -1;
      State.LastClaimDay=day;State.DailyClaims=Math.Min(Limit,State.DailyClaims+1);
      Reconcile(day);
      return Credit(State.DailyReward);
    }
    /// <summary>
    /// An owned item returns false before any other check. The shown price must equal the current
    /// price, which rejects a purchase based on a stale preview.
    /// </summary>
    internal bool Buy(int item,int displayedPrice,string day){
      if(item<0||item>=6)throw new ArgumentException("Choose a shop item.");
      if(ClosetRules.Owns(State,item))return false;
      if(!ValidDay(day))throw new ArgumentException("Invalid calendar day.");
      if((State.ShopAvailable&(1<<item))==0)throw new InvalidOperationException("This item is currently unavailable.");
      int price=State.ShopPrices[item];
      if(displayedPrice!=price)throw new InvalidOperationException("The price changed. Preview this item again.");
      if(State.Balance<price)throw new InvalidOperationException("Not enough "+State.Currency+". Earn "+(price-State.Balance)+" more.");
      State.Balance-=price;State.TotalSpent=Math.Min(Limit,State.TotalSpent+price);State.OwnedItems|=(1<<item);Unlock(4,day);
      return true;
    }
    internal void InitializeStyles(string felix,string ravi){
      // Fills only empty slots; a name not in FreeOutfits falls back to "classic".
      if(State.FelixOutfit.Length==0)State.FelixOutfit=Array.IndexOf(ClosetRules.FreeOutfits,felix)>=0?felix:"classic";
      if(State.RaviOutfit.Length==0)State.RaviOutfit=Array.IndexOf(ClosetRules.FreeOutfits,ravi)>=0?ravi:"classic";
    }
    internal bool Equip(int who,string outfit,string accessory,string day){
      if(who<0||who>1)throw new ArgumentException("Choose Felix or Ravi.");
      if(!ValidDay(day))throw new ArgumentException("Invalid calendar day.");
      ClosetRules.RequireStyle(State,outfit,accessory);
      // Re-equipping the current outfit and accessory returns false and leaves the pending
      // reaction unchanged.
      if((who==0?State.FelixOutfit:State.RaviOutfit)==outfit&&(who==0?State.FelixAccessory:State.RaviAccessory)==accessory)return false;
      int previous=LifeRules.FavoriteOutfit(State.Life,who);
      // This is computed before RecordOutfit, because that call may change which outfit counts as
      // the favorite.
      bool returning=previous>=0&&LifeRules.OutfitKeys[previous]==outfit;
      if((who==0?State.FelixOutfit:State.RaviOutfit)!=outfit)LifeRules.RecordOutfit(State.Life,who,outfit);
      if(who==0){State.FelixOutfit=outfit;State.FelixAccessory=accessory;}else{State.RaviOutfit=outfit;State.RaviAccessory=accessory;}
      // A match is the same outfit other than "classic", or the same accessory other than "none".
      bool matched=(State.FelixOutfit==State.RaviOutfit&&State.FelixOutfit.Length>0&&State.FelixOutfit!="classic")||(State.FelixAccessory==State.RaviAccessory&&State.FelixAccessory!="none");
      if(matched)Unlock(5,day);
      // Reaction codes are 3 for a match, 4 or 5 for a return to the favorite, and 1 or 2
      // otherwise; 0 means none, and this fits Validate's 0–5 range.
      State.PendingStyleReaction=matched?3:(returning?who+4:who+1);
      return true;
    }
    /// <summary>
    /// Reads the pending reaction and clears it, so each reaction is handed out once.
    /// </summary>
    internal int TakeStyleReaction(){int result=State.PendingStyleReaction;State.PendingStyleReaction=0;return result;}
    internal void SetLife(int felixMode,int raviMode,int snack,bool spontaneous){
      LifeState candidate=State.Life.Copy();
      candidate.FelixMode=felixMode;candidate.RaviMode=raviMode;candidate.SnackKind=snack;candidate.Spontaneous=spontaneous;
      LifeRules.Validate(candidate);
      State.Life=candidate;
    }
    internal void SetHome(bool visible,int placed,int x,int y,int size){
      LifeState candidate=State.Life.Copy();
      candidate.HomeVisible=visible;candidate.HomePlaced=placed;candidate.HomeX=x;candidate.HomeY=y;candidate.HomeSize=size;
      LifeRules.Validate(candidate);State.Life=candidate;
    }
    /// <summary>
    /// Edits State.Life in place, but only after every check has passed; a purchase also marks the
    /// item placed and makes the home visible.
    /// </summary>
    internal bool BuyHome(int item,int displayedPrice,string day){
      if(item<0||item>=4)throw new ArgumentException("Choose a home item.");
      LifeState life=State.Life;
      if((life.HomeOwned&(1<<item))!=0)return false;
      if(!ValidDay(day))throw new ArgumentException("Invalid calendar day.");
      if((life.HomeAvailable&(1<<item))==0)throw new InvalidOperationException("This home item is currently unavailable.");
      int price=life.HomePrices[item];
      if(price!=displayedPrice)throw new InvalidOperationException("The price changed. Preview this item again.");
      if(State.Balance<price)throw new InvalidOperationException("Not enough "+State.Currency+". Earn "+(price-State.Balance)+" more.");
      State.Balance-=price;State.TotalSpent=Math.Min(Limit,State.TotalSpent+price);
      life.HomeOwned|=(1<<item);life.HomePlaced|=(1<<item);life.HomeVisible=true;Unlock(4,day);
      return true;
    }
    /// <summary>
    /// Grants are ORed in, so owned home items are only ever added here; the prices array is cloned
    /// before it is validated.
    /// </summary>
    internal void ConfigureHome(int[] prices,int available,int grants){
      if(grants<0||grants>15)throw new ArgumentException("Choose known home unlocks.");
      LifeState life=State.Life.Copy();life.HomePrices=prices==null?null:(int[])prices.Clone();life.HomeAvailable=available;life.HomeOwned|=grants;
      LifeRules.Validate(life);State.Life=life;
    }
    /// <summary>
    /// Totals and counters carry over; resetDaily clears LastClaimDay, so the next valid day can be
    /// claimed.
    /// </summary>
    internal void Configure(string name,int interaction,int daily,int mask,bool dailyEnabled,long balance,bool resetDaily){
      EconomyState candidate=State.Copy();
      candidate.Currency=name;candidate.InteractionReward=interaction;candidate.DailyReward=daily;candidate.RewardedMoments=mask;
      candidate.DailyEnabled=dailyEnabled;candidate.Balance=balance;
      if(resetDaily)candidate.LastClaimDay="";
      Validate(candidate);State=candidate;
    }
    internal void ConfigureShop(int[] prices,int available,int grants){
      EconomyState candidate=State.Copy();
      // As with home grants, shop ownership can only be added here, never removed.
      if(grants<0||grants>63)throw new ArgumentException("Choose known shop unlocks.");
      candidate.ShopPrices=prices==null?null:(int[])prices.Clone();candidate.ShopAvailable=available;candidate.OwnedItems|=grants;
      Validate(candidate);State=candidate;
    }
  }
}
