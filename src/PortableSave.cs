using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace ZalveRia {
  /// <summary>
  /// The .frsave text: one JSON object with a header (format, version, platform) and the whole
  /// EconomyState. The same text is the payload of a cloud save, so it stays within 65,536 bytes.
  /// </summary>
  internal static class PortableSave {
    const string Format="felix-ravi-save";
    const int Version=1;
    internal const int MaxBytes=65536;
    internal static string Encode(EconomyState state,string platform){
      return new JavaScriptSerializer().Serialize(new Dictionary<string,object>{{"format",Format},{"version",Version},{"platform",platform},{"state",state}});
    }
    internal static EconomyState Decode(string text){
      if(text==null||Encoding.UTF8.GetByteCount(text)>MaxBytes)throw new InvalidDataException("A save holds at most 65,536 bytes; this is not a Felix + Ravi save.");
      JavaScriptSerializer json=new JavaScriptSerializer();
      Dictionary<string,object> data=null;
      try{data=json.DeserializeObject(text) as Dictionary<string,object>;}catch(ArgumentException){}catch(InvalidOperationException){}
      object format,version,state;
      if(data==null||!data.TryGetValue("format",out format)||!Format.Equals(format)||!data.TryGetValue("state",out state)||!(state is Dictionary<string,object>))throw new InvalidDataException("This is not a Felix + Ravi save.");
      if(!data.TryGetValue("version",out version)||!(version is int)||(int)version!=Version)throw new InvalidDataException("This save comes from a version of Felix + Ravi that this one can't read.");
      EconomyState result;
      // Mono's ConvertToType can't fill arrays from a parsed object, so the state is converted
      // from its own text. Any failure there is a value of the wrong type.
      try{result=json.Deserialize<EconomyState>(json.Serialize(state));}
      catch(Exception){throw new InvalidDataException("This save is damaged and can't be read.");}
      if(result==null||result.Life==null)throw new InvalidDataException("This save is damaged and can't be read.");
      // Validate throws ArgumentException for values out of range and InvalidOperationException
      // for an outfit that isn't owned.
      try{EconomyLedger.Validate(result);}
      catch(Exception e)when(e is ArgumentException||e is InvalidOperationException||e is NullReferenceException){throw new InvalidDataException("This save holds progress that doesn't check out: "+e.Message);}
      return result;
    }
    internal static string Summary(EconomyState s){
      int pages=0;for(int bit=0;bit<8;bit++)if((s.Memories&(1<<bit))!=0)pages++;
      int level=LifeRules.Level(s.Interactions);
      return "Wallet: "+s.Balance.ToString("N0")+" "+s.Currency+"\r\n"+
        "Completed moments: "+s.Interactions.ToString("N0")+" · bond level "+level+" ("+LifeRules.LevelNames[level-1]+")\r\n"+
        "Scrapbook: "+pages+" / 8 pages\r\n"+
        "Outfits: Felix in "+Outfit(s.FelixOutfit)+", Ravi in "+Outfit(s.RaviOutfit)+"\r\n"+
        "Candy: "+s.Life.Candy.ToString("N0");
    }
    internal static string ReadFile(string path){
      if(new FileInfo(path).Length>MaxBytes)throw new InvalidDataException("That file is larger than 65,536 bytes, so it is not a Felix + Ravi save.");
      return File.ReadAllText(path,Encoding.UTF8);
    }
    static string Outfit(string key){
      int i=Array.IndexOf(Wardrobe.Keys,key);if(i>=0)return Wardrobe.Labels[i];
      i=Array.IndexOf(LifeRules.OutfitKeys,key);return i>=0?LifeRules.OutfitNames[i]:(string.IsNullOrEmpty(key)?"the classic look":key);
    }
  }
}
