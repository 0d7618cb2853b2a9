/*
 * Loads shop items, scrapbook memories and outfit reactions from one XML file into fixed arrays
 * indexed by id, and composes closet preview bitmaps. Parsing prohibits DTDs and uses no resolver.
 * Each section rejects ids that are out of range or seen twice, and a final pass requires every
 * slot to be filled, so a constructed ShopBook has no null entries. A non-numeric id makes
 * int.Parse throw.
 */
using System;
using System.Xml;

namespace ZalveRia {
    internal sealed class ShopItem { internal int Id; internal string Key, Label, Description; internal bool Accessory; }
    internal sealed class ScrapMemory { internal int Id; internal string Key, Title, Condition, Felix, Ravi; }
    internal sealed class StyleReaction { internal string FirstWho, First, Second; }
  internal sealed class ShopBook {
		internal readonly ShopItem[] Items=new ShopItem[6];internal readonly ScrapMemory[] Memories=new ScrapMemory[8];internal readonly StyleReaction[] Reactions=new StyleReaction[3];
		internal ShopBook(string path){
			var document=new XmlDocument{XmlResolver=null};using(var reader=XmlReader.Create(path,new XmlReaderSettings{DtdProcessing=DtdProcessing.Prohibit,XmlResolver=null}))document.Load(reader);
			// Item keys must match ClosetRules.ItemKeys at the same id, and ids 3 to 5 become
			// accessories.
			foreach(XmlElement element in document.SelectNodes("/closet/item")){int id=int.Parse(element.GetAttribute("id"));if(id<0||id>=6||Items[id]!=null||element.GetAttribute("key")!=ClosetRules.ItemKeys[id])throw new InvalidOperationException("Check the shop item IDs.");Items[id]=new ShopItem{Id=id,Key=element.GetAttribute("key"),Label=element.GetAttribute("label"),Description=element.GetAttribute("description"),Accessory=id>=3};}
			// A memory without a felix or ravi child element makes InnerText throw on null.
			foreach(XmlElement element in document.SelectNodes("/closet/memory")){int id=int.Parse(element.GetAttribute("id"));if(id<0||id>=8||Memories[id]!=null)throw new InvalidOperationException("Check the scrapbook IDs.");Memories[id]=new ScrapMemory{Id=id,Key=element.GetAttribute("key"),Title=element.GetAttribute("title"),Condition=element.GetAttribute("condition"),Felix=element["felix"].InnerText,Ravi=element["ravi"].InnerText};}
			// Reaction ids are 1-based in the file, so id 1 lands in slot 0. The first attribute
			// names who speaks first and must be felix or ravi.
			foreach(XmlElement element in document.SelectNodes("/closet/style-reaction")){int id=int.Parse(element.GetAttribute("id"))-1;string first=element.GetAttribute("first");if(id<0||id>=3||Reactions[id]!=null||(first!="felix"&&first!="ravi"))throw new InvalidOperationException("Check the outfit reactions.");Reactions[id]=new StyleReaction{FirstWho=first,First=element["first"].InnerText,Second=element["second"].InnerText};}
			// Out-of-range and duplicate ids were caught above; this pass catches ids the file
			// never gave.
			foreach(var item in Items)if(item==null)throw new InvalidOperationException("Six shop items are required.");foreach(var memory in Memories)if(memory==null)throw new InvalidOperationException("Eight scrapbook pages are required.");foreach(var reaction in Reactions)if(reaction==null)throw new InvalidOperationException("Three outfit reactions are required.");
		}
	}
	/// <summary>
	/// The returned bitmap belongs to the caller, and if loading or drawing fails it is disposed
	/// before the exception is rethrown. The body is drawn first, so the accessory lands on top.
	/// </summary>
	internal static class ClosetPreview { internal static System.Drawing.Bitmap Create(string who,string outfit,string accessory){var result=new System.Drawing.Bitmap(256,256,System.Drawing.Imaging.PixelFormat.Format32bppArgb);try{using(var g=System.Drawing.Graphics.FromImage(result)){using(var body=System.Drawing.Image.FromFile(Wardrobe.Preview(who,outfit)))g.DrawImage(body,0,0,256,256);if(accessory!="none")using(var extra=System.Drawing.Image.FromFile(Wardrobe.AccessoryPreview(who,accessory)))g.DrawImage(extra,0,0,256,256);}return result;}catch{result.Dispose();throw;}}}
}
