/*
 * Holds the user's theme, animation and weather preferences and derives display state from them.
 * Initialize reads appearance.xml into Current and normalizes it before resolving dark mode. Save
 * normalizes, writes and then replaces Current, so values loaded or saved here are always
 * normalized. Weather yields a class only for enabled, placed and recent readings, and -1
 * otherwise.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ZalveRia {
	public sealed class UiPreferences {
		/// <summary>
		/// DarkStart and DarkEnd are minutes of the day, compared against hour*60+minute in
		/// Resolve. For example, 1200 is 20:00 and 420 is 07:00.
		/// </summary>
		public int Mode=2,DarkStart=1200,DarkEnd=420;
		public bool Smooth=true,ExpressiveFaces=true,WeatherMoments=true;
		public string City="";
		public bool Fahrenheit,WeatherEnabled,HasPlace,HasWeather;
		public double Latitude,Longitude,Temperature;
		public int WeatherCode,IsDay=1;public long Fetched,Observed;
		/// <summary>
		/// The copy is shallow, but every field is a value type or a string, so edits to the copy
		/// never touch Current.
		/// </summary>
		internal UiPreferences Copy(){return (UiPreferences)MemberwiseClone();}
		internal void Normalize(){
			Mode=Math.Max(0,Math.Min(3,Mode));
			// Any out-of-range or equal pair resets both bounds together.
			if(DarkStart<0||DarkStart>1439||DarkEnd<0||DarkEnd>1439||DarkStart==DarkEnd){DarkStart=1200;DarkEnd=420;}
			City=City??"";if(City.Length>150)City=City.Substring(0,150);
			if(double.IsNaN(Latitude)||double.IsInfinity(Latitude)||double.IsNaN(Longitude)||double.IsInfinity(Longitude)||Math.Abs(Latitude)>90||Math.Abs(Longitude)>180||City.Length==0)HasPlace=false;
			// Timestamps more than 900 seconds in the future count as invalid, as does a
			// non-positive one.
			if(!AppearanceRules.ValidTemperature(Temperature)||Fetched<=0||Fetched>Appearance.Epoch()+900||Observed<=0||Observed>Appearance.Epoch()+900)HasWeather=false;
		}
	}

	internal static class Appearance {
		internal static UiPreferences Current;
		[DllImport("user32.dll")] private static extern bool SystemParametersInfo(uint action,uint param,out bool value,uint flags);
		internal static void Initialize(){Current=Storage.Read<UiPreferences>(Paths.Config("appearance.xml"));Current.Normalize();SoftTheme.Dark=Resolve();}
		/// <summary>
		/// A value of 0 means apps use dark mode. A missing key or value defaults to light.
		/// </summary>
		internal static bool SystemDark(){try{using(var k=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))return k!=null&&Convert.ToInt32(k.GetValue("AppsUseLightTheme",1),CultureInfo.InvariantCulture)==0;}catch{return false;}}
		internal static bool Resolve(){DateTime n=DateTime.Now;return AppearanceRules.IsDark(Current.Mode,Current.DarkStart,Current.DarkEnd,n.Hour*60+n.Minute,SystemDark());}
		/// <summary>
		/// If the system query throws, native stays true, so only the Smooth preference and quiet
		/// decide.
		/// </summary>
		internal static bool Animate(bool quiet){bool native=true;try{SystemParametersInfo(0x1042,0,out native,0);}catch{}return Current.Smooth&&!quiet&&native;}
		internal static void Save(UiPreferences next){next.Normalize();Storage.Write(Paths.Config("appearance.xml"),next);Current=next;}
		internal static void Toggle(){UiPreferences n=Current.Copy();n.Mode=SoftTheme.Dark?0:1;Save(n);}
		internal static long Epoch(){return (long)(DateTime.UtcNow-new DateTime(1970,1,1)).TotalSeconds;}
		internal static int Weather(){UiPreferences p=Current;return p==null||!p.WeatherEnabled||!p.HasPlace||!p.HasWeather||!WeatherRules.Recent(Epoch(),p.Fetched,p.Observed)?-1:WeatherRules.Classify(p.WeatherCode,p.Temperature,p.IsDay==1);}
		/// <summary>
		/// 255 means the charge state is unknown and bit 128 means there is no system battery. A
		/// reading of 0.834 with bit 8 set shows "83% · Charging".
		/// </summary>
		internal static string Battery(){try{var s=SystemInformation.PowerStatus;int state=(int)s.BatteryChargeStatus;if(state!=255&&(state&128)!=0)return "AC · No battery";float p=s.BatteryLifePercent;if(state==255||p<0||p>1||float.IsNaN(p))return "Battery unavailable";return Math.Round(p*100).ToString("0")+"%"+((state&8)!=0?" · Charging":"");}catch{return "Battery unavailable";}}
	}

	internal sealed class WeatherPlace {
		internal string Label;internal double Lat,Lon;
		public override string ToString(){return Label;}
	}
}
