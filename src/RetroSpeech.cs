/*
 * Draws a framed speech box with a coloured title strip for the speaker's name and the message
 * below it, and provides a label that paints its own text through that routine. The label splits
 * its Text into a speaker and a body and then calls Draw.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
namespace ZalveRia{
/// <summary>
/// The title strip is max(13, fontSize*1.1) pixels tall, so 16 px text gives a 17.6 px strip. The
/// body fills the rest of the box, centred vertically and cut at a word with an ellipsis when it is
/// too long.
/// </summary>
internal static class RetroSpeech{internal static void Draw(Graphics g,RectangleF box,string speaker,string text,float fontSize){Rectangle r=Rectangle.Round(box);using(Brush bg=new SolidBrush(SoftTheme.Surface))g.FillRectangle(bg,r);ClassicUI.Frame(g,r,false,false);float speakerHeight=Math.Max(13,fontSize*1.1f);using(Brush title=new SolidBrush(SoftTheme.Title))g.FillRectangle(title,box.X+3,box.Y+3,box.Width-6,speakerHeight);using(Font speakerFont=new Font("Tahoma",Math.Max(9,fontSize-1),FontStyle.Bold,GraphicsUnit.Pixel))using(Brush white=new SolidBrush(Color.White))g.DrawString(speaker,speakerFont,white,new RectangleF(box.X+7,box.Y+3,box.Width-14,speakerHeight));using(Font f=new Font("Tahoma",fontSize,FontStyle.Regular,GraphicsUnit.Pixel))using(Brush ink=new SolidBrush(SoftTheme.Ink))using(StringFormat centre=new StringFormat()){centre.Alignment=StringAlignment.Near;centre.LineAlignment=StringAlignment.Center;centre.Trimming=StringTrimming.EllipsisWord;g.DrawString(text,f,ink,new RectangleF(box.X+7,box.Y+speakerHeight+6,box.Width-14,box.Height-speakerHeight-10),centre);} }}
/// <summary>
/// A colon at index 1 to 11 splits "Name: text" into speaker and body. Otherwise a fixed pair label
/// is used as the speaker. Points become pixels at 96/72 with a floor of 11, so 12 pt gives 16 px.
/// </summary>
internal sealed class SpeechLabel:Label{internal SpeechLabel(){SetStyle(ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.OptimizedDoubleBuffer,true);}protected override void OnPaint(PaintEventArgs e){int split=Text.IndexOf(':');string speaker=split>0&&split<12?Text.Substring(0,split):"Felix + Ravi";string body=split>0&&split<12?Text.Substring(split+1).Trim():Text;RetroSpeech.Draw(e.Graphics,new RectangleF(0,0,Width-1,Height-1),speaker,body,Math.Max(11,Font.SizeInPoints*96/72));}}
}
