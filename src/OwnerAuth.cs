/*
 * Loads and saves the wallet as XML and runs every change through Mutate. Mutate writes the file
 * and, if the change or the write throws, restores the in-memory ledger. Owner-only settings
 * require a session token, which OwnerAuth issues after a PIN is set up or unlocked. The PIN is
 * turned into a key with PBKDF2-SHA256 through Windows CNG. At startup the store reads the first
 * wallet file it finds from a fixed list and reconciles memories. It writes to the main file when
 * it read from another file or when memories changed, and then loads the PIN state from its own
 * file.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace ZalveRia {
  static class OwnerCrypto {
    [DllImport("bcrypt.dll",ExactSpelling=true,CharSet=CharSet.Unicode)]static extern int BCryptOpenAlgorithmProvider(out IntPtr algorithm,string id,string implementation,uint flags);
    [DllImport("bcrypt.dll",ExactSpelling=true)]static extern int BCryptDeriveKeyPBKDF2(IntPtr algorithm,byte[] password,uint passwordSize,byte[] salt,uint saltSize,ulong iterations,[Out] byte[] output,uint outputSize,uint flags);
    [DllImport("bcrypt.dll",ExactSpelling=true)]static extern int BCryptCloseAlgorithmProvider(IntPtr algorithm,uint flags);
    /// <summary>
    /// Returns a 32-byte PBKDF2 key. Flag 0x8 opens SHA256 as an HMAC provider, and any nonzero
    /// status is treated as failure. The UTF-8 PIN bytes are cleared and the handle is closed even
    /// when an error is thrown.
    /// </summary>
    internal static byte[] Derive(string pin,byte[] salt,int iterations){
      IntPtr alg=IntPtr.Zero;byte[] password=Encoding.UTF8.GetBytes(pin);byte[] output=new byte[32];
      try{
        if(BCryptOpenAlgorithmProvider(out alg,"SHA256",null,0x8)!=0)throw new CryptographicException("Windows couldn't open the owner PIN protector.");
        if(BCryptDeriveKeyPBKDF2(alg,password,(uint)password.Length,salt,(uint)salt.Length,(ulong)iterations,output,(uint)output.Length,0)!=0)throw new CryptographicException("Windows couldn't protect the owner PIN.");
        return output;
      }finally{
        Array.Clear(password,0,password.Length);
        if(alg!=IntPtr.Zero)BCryptCloseAlgorithmProvider(alg,0);
      }
    }
  }
  sealed class EconomyStore {
    EconomyLedger ledger;
    internal readonly OwnerAuth Owner;
    /// <summary>
    /// Milliseconds since the Unix epoch in UTC; OwnerAuth uses this value for its failure
    /// timestamps.
    /// </summary>
    internal static long UtcMillis(){return (long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds;}
    /// <summary>
    /// Local calendar day in the same yyyy-MM-dd form that the ledger's ValidDay accepts.
    /// </summary>
    internal static string Today{get{return DateTime.Today.ToString("yyyy-MM-dd",System.Globalization.CultureInfo.InvariantCulture);}}
    internal EconomyStore():this(OwnerCrypto.Derive){}
    readonly string walletPath=Paths.Config("economy-v7.xml");
    /// <summary>
    /// Takes the key-derivation function as a parameter; the parameterless constructor passes
    /// OwnerCrypto.Derive.
    /// </summary>
    internal EconomyStore(Func<string,byte[],int,byte[]> derive){
      string v6=Paths.Config("economy-v6.xml");
      string v5=Paths.Config("economy-v5.xml");string v4=Paths.Config("economy-v4.xml");string v3=Paths.Config("economy-v3.xml");string v2=Paths.Config("economy-v2.xml");string path=Paths.Config("economy.xml");
      // True when the main wallet file is absent but at least one of the listed files exists.
      bool migrating=!File.Exists(walletPath)&&(File.Exists(v6)||File.Exists(v5)||File.Exists(v4)||File.Exists(v3)||File.Exists(v2)||File.Exists(path));
      // Checks the files in the listed order. If none exist, the source is economy.xml, and Read
      // then returns a new default state.
      string source=File.Exists(walletPath)?walletPath:(File.Exists(v6)?v6:(File.Exists(v5)?v5:(File.Exists(v4)?v4:(File.Exists(v3)?v3:(File.Exists(v2)?v2:path)))));
      ledger=new EconomyLedger(Read<EconomyState>(source));
      // Holds only when the data came from economy-v2.xml or economy.xml; it ORs the fixed mask
      // 896 into RewardedMoments.
      if(migrating&&!File.Exists(v6)&&!File.Exists(v5)&&!File.Exists(v4)&&!File.Exists(v3))ledger.State.RewardedMoments|=896;
      int old=ledger.State.Memories;
      ledger.Reconcile(Today);
      // Only the main wallet file is written; the source file is left as it was.
      if(migrating||old!=ledger.State.Memories)Write(walletPath,ledger.State);
      // The save callback writes to the same owner-pin.xml that was just read.
      Owner=new OwnerAuth(Read<OwnerAuthState>(Paths.Config("owner-pin.xml")),v=>Write(Paths.Config("owner-pin.xml"),v),derive,UtcMillis);
    }
    /// <summary>
    /// A missing file yields a default object. DTDs are prohibited and no resolver is set, so the
    /// XML cannot pull in outside content.
    /// </summary>
    static T Read<T>(string path)where T:new(){
      if(!File.Exists(path))return new T();
      XmlReaderSettings safe=new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null};
      using(XmlReader reader=XmlReader.Create(path,safe))return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
    }
    /// <summary>
    /// Serializes to a ".new" file and flushes it to disk before swapping it in. An existing file
    /// is replaced with a ".previous" backup; on the first write the temp file is simply moved into
    /// place.
    /// </summary>
    static void Write<T>(string path,T data){
      Directory.CreateDirectory(Path.GetDirectoryName(path));string temp=path+".new";
      using(FileStream stream=new FileStream(temp,FileMode.Create,FileAccess.Write)){new XmlSerializer(typeof(T)).Serialize(stream,data);stream.Flush(true);}
      if(File.Exists(path))File.Replace(temp,path,path+".previous",true);else File.Move(temp,path);
    }
    /// <summary>
    /// Validates a copy of the life state and assigns it only if validation passes.
    /// </summary>
    internal void SetComfort(int felixSize,int raviSize,bool quiet,bool routines,bool pinFelix,bool pinRavi,int fx,int fy,int rx,int ry){
      Mutate(delegate(){LifeState life=ledger.State.Life.Copy();life.FelixSize=felixSize;life.RaviSize=raviSize;life.QuietAnimations=quiet;life.Routines=routines;life.PinFelix=pinFelix;life.PinRavi=pinRavi;life.FelixAnchorX=fx;life.FelixAnchorY=fy;life.RaviAnchorX=rx;life.RaviAnchorY=ry;LifeRules.Validate(life);ledger.State.Life=life;return 0;});
    }
    /// <summary>
    /// The four action codes are 0 to count a room visit, 1 to offer the current snack, 2 to toggle
    /// the lamp, and 3 to clear a waiting cookie.
    /// </summary>
    internal void RoomAction(int action){
      if(action<0||action>3)throw new ArgumentException("Choose a room action.");
      Mutate(delegate(){
        LifeState life=ledger.State.Life;
        if(action==0)life.RoomVisits=Math.Min(EconomyLedger.Limit,life.RoomVisits+1);
        else if(action==1){life.CookieWaiting=true;life.OfferedSnack=life.SnackKind;}
        else if(action==2)life.LampOn=!life.LampOn;
        else life.CookieWaiting=false;
        return 0;
      });
    }
    /// <summary>
    /// Constructing a ledger validates and normalizes the candidate. The current state goes to
    /// economy-before-import.xml before the swap, and the token is checked again inside Mutate. The
    /// owner session is closed once the import is done. When no PIN is set, no token is required.
    /// </summary>
    internal void ImportSave(EconomyState candidate,string token){
      if(Owner.Configured)Owner.Require(token);
      EconomyState normalized=new EconomyLedger(candidate).State;
      if(normalized.FelixOutfit.Length==0)normalized.FelixOutfit="classic";
      if(normalized.RaviOutfit.Length==0)normalized.RaviOutfit="classic";
      normalized.PendingStyleReaction=0;
      Write(Paths.Config("economy-before-import.xml"),ledger.State);
      Mutate(delegate(){if(Owner.Configured)Owner.Require(token);ledger=new EconomyLedger(normalized);return 0;});
      Owner.Lock();
    }
    /// <summary>
    /// The backup must also pass ledger validation before it is returned.
    /// </summary>
    internal EconomyState ReadBackup(){if(!HasBackup)throw new InvalidDataException("No import backup is available yet.");return new EconomyLedger(Read<EconomyState>(Paths.Config("economy-before-import.xml"))).State;}
    internal bool HasBackup{get{return File.Exists(Paths.Config("economy-before-import.xml"));}}
    internal EconomyState Snapshot(){return ledger.State.Copy();}
    internal bool CanClaim(){return ledger.CanClaim(Today);}
    /// <summary>
    /// Every store change goes through here: snapshot, run, then write. Any exception, including
    /// one from the write, rebuilds the ledger from the snapshot and is rethrown, so memory does
    /// not get ahead of the file. The reward sound plays when TotalEarned or CandyEarned went up.
    /// </summary>
    long Mutate(Func<long> action){
      EconomyState previous=ledger.State.Copy();
      try{
        long result=action();
        Write(walletPath,ledger.State);
        if(ledger.State.TotalEarned>previous.TotalEarned||ledger.State.Life.CandyEarned>previous.Life.CandyEarned)CozyAudio.Play("reward");
        return result;
      }catch{ledger=new EconomyLedger(previous);throw;}
    }
    internal long Complete(string token,int moment){return Mutate(delegate(){return ledger.Complete(token,moment,Today);});}
    internal long Complete(string token,int moment,int snack){return Mutate(delegate(){return ledger.Complete(token,moment,Today,snack);});}
    /// <summary>
    /// Room bookkeeping runs only when Interactions changed, that is, when the ledger accepted the
    /// completion; a repeated token or a locked moment leaves the room untouched.
    /// </summary>
    internal long CompleteRoom(string token,int kind,int snack){
      return Mutate(delegate(){
        long before=ledger.State.Interactions;
        long reward=ledger.Complete(token,LifeRules.RoutineMoment(kind),Today,snack);
        if(ledger.State.Interactions!=before){
          if(kind==1)ledger.State.Life.CookieWaiting=false;
          HomeLifeRules.RoomDone(ledger.State.Life,kind,Today);
        }
        return reward;
      });
    }
    internal void MoveFurniture(int item,int x,int y){Mutate(delegate(){HomeLifeRules.Move(ledger.State.Life,item,x,y,Today);return 0;});}
    internal void ResetFurniture(){Mutate(delegate(){HomeLifeRules.Reset(ledger.State.Life,Today);return 0;});}
    internal void StartStory(){Mutate(delegate(){HomeLifeRules.Start(ledger.State.Life);return 0;});}
    internal void AdvanceStory(int expected,int choice){Mutate(delegate(){HomeLifeRules.Advance(ledger.State.Life,expected,choice,Today);return 0;});}
    internal long FindNightClue(int id){return Mutate(delegate(){return NightRules.FindClue(ledger.State.Life,id);});}
    internal long ClaimNightQuest(int id){return Mutate(delegate(){return NightRules.ClaimQuest(ledger.State.Life,id);});}
    internal void BuyNightDecor(int id,int shown){Mutate(delegate(){NightRules.BuyDecor(ledger.State.Life,id,shown);return 0;});}
    internal void ToggleNightDecor(int id){Mutate(delegate(){NightRules.ToggleDecor(ledger.State.Life,id);return 0;});}
    internal void StartNightStory(){Mutate(delegate(){NightRules.StartStory(ledger.State.Life);return 0;});}
    internal void AdvanceNightStory(int expected,int choice){Mutate(delegate(){NightRules.Advance(ledger.State.Life,expected,choice,Today);return 0;});}
    /// <summary>
    /// The token is checked before Mutate and again inside it. A null prices or decorPrices array
    /// throws from Clone, and Mutate rolls that back.
    /// </summary>
    internal void ConfigureHalloween(string token,long candy,int daily,int[] prices,int available,int grants,int[] decorPrices,int decorAvailable,int decorGrants){
      Owner.Require(token);
      Mutate(delegate(){
        Owner.Require(token);
        LifeState life=ledger.State.Life.Copy();
        life.Candy=candy;life.CandyDailyReward=daily;
        life.EventPrices=(int[])prices.Clone();life.EventAvailable=available;life.EventOwned|=grants;
        life.NightDecorPrices=(int[])decorPrices.Clone();life.NightDecorAvailable=decorAvailable;life.NightDecorOwned|=decorGrants;
        FestivalRules.Validate(life);NightRules.Validate(life);ledger.State.Life=life;return 0;
      });
    }
    internal long CompleteGame(string token,int id,int score){return Mutate(delegate(){return FestivalRules.Complete(ledger.State.Life,token,id,score);});}
    internal long ClaimCandy(){return Mutate(delegate(){return FestivalRules.Claim(ledger.State.Life,Today);});}
    internal void SetEvent(bool enabled,int mood){Mutate(delegate(){LifeState life=ledger.State.Life.Copy();life.HalloweenEnabled=enabled;life.EventMood=mood;FestivalRules.Validate(life);ledger.State.Life=life;return 0;});}
    internal void WearCostume(int who,int id,int price){Mutate(delegate(){FestivalRules.BuyWear(ledger.State.Life,who,id,price);return 0;});}
    internal void ConfigureFestival(string token,long candy,int daily,int[] prices,int available,int grants){Owner.Require(token);Mutate(delegate(){Owner.Require(token);LifeState life=ledger.State.Life.Copy();life.Candy=candy;life.CandyDailyReward=daily;life.EventPrices=(int[])prices.Clone();life.EventAvailable=available;life.EventOwned|=grants;FestivalRules.Validate(life);ledger.State.Life=life;return 0;});}
    internal long Claim(){return Mutate(delegate(){return ledger.Claim(Today);});}
    internal void Configure(string token,string name,int interaction,int daily,int mask,bool enabled,long balance,bool reset){Owner.Require(token);Mutate(delegate(){Owner.Require(token);ledger.Configure(name,interaction,daily,mask,enabled,balance,reset);return 0;});}
    /// <summary>
    /// Skips Mutate and its file write when both outfits are already set.
    /// </summary>
    internal void InitializeStyles(string felix,string ravi){if(ledger.State.FelixOutfit.Length==0||ledger.State.RaviOutfit.Length==0)Mutate(delegate(){ledger.InitializeStyles(felix,ravi);return 0;});}
    /// <summary>
    /// Mutate returns a long, so the bool result travels as 1 or 0.
    /// </summary>
    internal bool Buy(int item,int displayedPrice){return Mutate(delegate(){return ledger.Buy(item,displayedPrice,Today)?(long)1:(long)0;})==1;}
    internal bool Equip(int who,string outfit,string accessory){return Mutate(delegate(){return ledger.Equip(who,outfit,accessory,Today)?(long)1:(long)0;})==1;}
    /// <summary>
    /// Buy's false result for an owned item is ignored and the equip still runs; an exception from
    /// either step rolls back both.
    /// </summary>
    internal void BuyAndEquip(int item,int displayedPrice,int who,string outfit,string accessory){Mutate(delegate(){ledger.Buy(item,displayedPrice,Today);ledger.Equip(who,outfit,accessory,Today);return 0;});}
    /// <summary>
    /// Avoids a write when no reaction is pending.
    /// </summary>
    internal int TakeStyleReaction(){return ledger.State.PendingStyleReaction==0?0:(int)Mutate(delegate(){return ledger.TakeStyleReaction();});}
    /// <summary>
    /// If ConfigureShop throws, Mutate discards the Configure changes as well.
    /// </summary>
    internal void ConfigureAll(string token,string name,int interaction,int daily,int mask,bool enabled,long balance,bool reset,int[] prices,int available,int grants){Owner.Require(token);Mutate(delegate(){Owner.Require(token);ledger.Configure(name,interaction,daily,mask,enabled,balance,reset);ledger.ConfigureShop(prices,available,grants);return 0;});}
    internal void SetLife(int felixMode,int raviMode,int snack,bool spontaneous){Mutate(delegate(){ledger.SetLife(felixMode,raviMode,snack,spontaneous);return 0;});}
    internal void SetHome(bool visible,int placed,int x,int y,int size){Mutate(delegate(){ledger.SetHome(visible,placed,x,y,size);return 0;});}
    internal bool BuyHome(int item,int price){return Mutate(delegate(){return ledger.BuyHome(item,price,Today)?(long)1:(long)0;})==1;}
    /// <summary>
    /// Same as the shorter overload, plus home configuration; all three steps commit together or
    /// not at all.
    /// </summary>
    internal void ConfigureAll(string token,string name,int interaction,int daily,int mask,bool enabled,long balance,bool reset,int[] prices,int available,int grants,int[] homePrices,int homeAvailable,int homeGrants){Owner.Require(token);Mutate(delegate(){Owner.Require(token);ledger.Configure(name,interaction,daily,mask,enabled,balance,reset);ledger.ConfigureShop(prices,available,grants);ledger.ConfigureHome(homePrices,homeAvailable,homeGrants);return 0;});}
  }
  /// <summary>
  /// Saved as owner-pin.xml. Holds no PIN: the salt and derived key (Base64), the iteration count,
  /// and the wrong tries with the time of the last one, so the wait survives a restart.
  /// </summary>
  public sealed class OwnerAuthState {
    public string Salt="";
    public string Key="";
    public int Iterations;
    public int Failures;
    /// <summary>
    /// Holds a UtcMillis value; 0 after a successful unlock.
    /// </summary>
    public long LastFailure;
  }
  /// <summary>
  /// Owner PIN and session. The slow derive runs outside the lock; each step re-checks the state
  /// under it, and the saved file is written before the state in memory changes.
  /// </summary>
  sealed class OwnerAuth {
    /// <summary>
    /// Iteration count for newly created keys; verification uses the count saved with the key.
    /// </summary>
    const int Rounds=600000;
    readonly object gate=new object();
    readonly Action<OwnerAuthState> save;readonly Func<string,byte[],int,byte[]> derive;readonly Func<long> utcMillis;
    /// <summary>
    /// A null session means the owner is locked. Open replaces the session, so only the newest
    /// token passes Require.
    /// </summary>
    OwnerAuthState state;string session;
    internal OwnerAuth(OwnerAuthState saved,Action<OwnerAuthState> save,Func<string,byte[],int,byte[]> derive,Func<long> utcMillis){state=saved??new OwnerAuthState();this.save=save;this.derive=derive;this.utcMillis=utcMillis;}
    /// <summary>
    /// A PIN counts as set when a derived key has been saved.
    /// </summary>
    internal bool Configured{get{lock(gate)return !string.IsNullOrEmpty(state.Key);}}
    /// <summary>
    /// Accepts 6 to 12 characters, each an ASCII digit 0–9.
    /// </summary>
    internal static bool ValidPin(string pin){if(pin==null||pin.Length<6||pin.Length>12)return false;foreach(char c in pin)if(c<'0'||c>'9')return false;return true;}
    /// <summary>
    /// The early Configured check avoids a slow derive when a PIN is already set. The check under
    /// the lock catches a Setup that committed during the derive.
    /// </summary>
    internal string Setup(string pin){
      if(!ValidPin(pin))throw new ArgumentException("Use a PIN with 6–12 digits.");
      if(Configured)throw new InvalidOperationException("An owner PIN is already set on this device.");
      OwnerAuthState next=Fresh(pin);
      lock(gate){
        if(!string.IsNullOrEmpty(state.Key))throw new InvalidOperationException("An owner PIN is already set on this device.");
        Commit(next);return Open();
      }
    }
    /// <summary>
    /// The failure count and timestamp are committed before the slow derive, and a success resets
    /// both. A PIN changed during the derive is refused, even when the entered PIN was right for
    /// the old key.
    /// </summary>
    internal string Unlock(string pin){
      if(!ValidPin(pin))throw new ArgumentException("Use a PIN with 6–12 digits.");
      OwnerAuthState before,counted;
      lock(gate){
        if(string.IsNullOrEmpty(state.Key))throw new InvalidOperationException("Set an owner PIN first.");
        long wait=Wait();if(wait>0)throw new UnauthorizedAccessException("Too many wrong PINs. Try again in "+Seconds(wait)+".");
        // The try counts as wrong until the key matches, so an interrupted check still counts.
        before=state;counted=Copy(state);counted.Failures=Math.Min(1000,counted.Failures+1);counted.LastFailure=utcMillis();Commit(counted);
      }
      byte[] key;
      // On a derive error the counted try is undone, but only if no other call has committed
      // since; the reference test `state==counted` checks for that.
      try{key=derive(pin,Convert.FromBase64String(before.Salt),before.Iterations);}
      catch{lock(gate)if(state==counted)Commit(before);throw;}
      lock(gate){
        // The wait shown uses the current count; for example, a third wrong try gives Delay(3),
        // which is 30 seconds.
        if(!Same(key,Convert.FromBase64String(before.Key))){long wait=Delay(state.Failures);throw new UnauthorizedAccessException("That PIN isn't right."+(wait>0?" Wait "+Seconds(wait)+" before the next try.":""));}
        if(state.Key!=before.Key)throw new UnauthorizedAccessException("The owner PIN just changed. Try again.");
        OwnerAuthState next=Copy(state);next.Failures=0;next.LastFailure=0;Commit(next);return Open();
      }
    }
    /// <summary>
    /// Compares the UTF-8 bytes of the token and the session with Same; a null token or a locked
    /// session fails.
    /// </summary>
    internal void Require(string token){lock(gate)if(session==null||token==null||!Same(Encoding.UTF8.GetBytes(token),Encoding.UTF8.GetBytes(session)))throw new UnauthorizedAccessException("Unlock the owner controls first.");}
    internal void Lock(){lock(gate)session=null;}
    /// <summary>
    /// Fresh starts at zero failures, so changing the PIN also clears the wait. The current session
    /// stays open, and the token is re-checked under the lock after the slow derive.
    /// </summary>
    internal void Change(string token,string pin){
      Require(token);
      if(!ValidPin(pin))throw new ArgumentException("Use a PIN with 6–12 digits.");
      OwnerAuthState next=Fresh(pin);
      lock(gate){Require(token);Commit(next);}
    }
    /// <summary>
    /// Each new key gets its own 16-byte random salt.
    /// </summary>
    OwnerAuthState Fresh(string pin){byte[] salt=Random(16);return new OwnerAuthState{Salt=Convert.ToBase64String(salt),Key=Convert.ToBase64String(derive(pin,salt,Rounds)),Iterations=Rounds};}
    /// <summary>
    /// The file is saved before the field is assigned, so a failed save leaves the state in memory
    /// unchanged.
    /// </summary>
    void Commit(OwnerAuthState next){save(next);state=next;}
    /// <summary>
    /// 32 random bytes, which Base64 encodes as 44 characters.
    /// </summary>
    string Open(){session=Convert.ToBase64String(Random(32));return session;}
    /// <summary>
    /// No wait for the first two wrong tries, then 30 seconds doubling up to 15 minutes. A clock
    /// set back counts from the last failure, so the wait never exceeds its step.
    /// </summary>
    static long Delay(int failures){return failures<3?0:Math.Min(900000L,30000L<<Math.Min(failures-3,5));}
    /// <summary>
    /// With 4 failures Delay is 60000 ms; 20000 ms after the last failure, 40000 ms remain. A clock
    /// that reads earlier than LastFailure counts as 0 elapsed.
    /// </summary>
    long Wait(){long since=Math.Max(0,utcMillis()-state.LastFailure);return Math.Max(0,Delay(state.Failures)-since);}
    /// <summary>
    /// Rounds up to whole seconds: 30000 ms gives "30 seconds", and 120000 ms gives "2 minutes".
    /// </summary>
    static string Seconds(long millis){long s=(millis+999)/1000;return s<120?s+" seconds":((s+59)/60)+" minutes";}
    static OwnerAuthState Copy(OwnerAuthState s){return new OwnerAuthState{Salt=s.Salt,Key=s.Key,Iterations=s.Iterations,Failures=s.Failures,LastFailure=s.LastFailure};}
    static byte[] Random(int length){byte[] bytes=new byte[length];using(RandomNumberGenerator rng=RandomNumberGenerator.Create())rng.GetBytes(bytes);return bytes;}
    /// <summary>
    /// Constant-time comparison: every byte is visited whatever the first difference.
    /// </summary>
    static bool Same(byte[] a,byte[] b){if(a==null||b==null)return false;int d=a.Length^b.Length;for(int i=0;i<a.Length&&i<b.Length;i++)d|=a[i]^b[i];return d==0;}
  }
}
