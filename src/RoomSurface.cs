/*
 * Renders an interactive room on a fixed 960 by 620 canvas that is scaled uniformly and centred in
 * the control, and turns mouse input into furniture drags or numbered requests. OnPaint draws the
 * layers in order: the preset backdrop, seasonal decor, sky, placed furniture, two animated
 * characters and scene props, all read from State. Box and Hit share the drawn furniture
 * rectangles, so clicks land on what is visible. While Editing, mouse down, move and up drive a
 * drag whose position stays in private fields until release reports it through MoveItem. Otherwise
 * clicks call Request with a code for the touched area.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace ZalveRia {
  internal sealed class RoomSurface:Control {
    readonly PairContext pair;
    readonly Image backdrop, spookyBackdrop;
    /// <summary>
    /// Decoded bitmaps keyed by file path. Atlas fills this on first use and Dispose releases every
    /// entry, so callers must not dispose a bitmap they got from Atlas.
    /// </summary>
    readonly Dictionary<string,Bitmap> atlases=new Dictionary<string,Bitmap>();
    internal EconomyState State;
    /// <summary>
    /// Kind selects the scene: 0 keeps both characters idle, 2 and 5 use the bedroom target, 4 uses
    /// the seat of item 1 when it is placed, and 6 and 7 add the ball and the plushie.
    /// </summary>
    internal int Kind, SceneWeather=-1;
    /// <summary>
    /// Elapsed gates the walk-in during its first 2 units and the props that appear after it. Time
    /// drives the sky and the sprite frame loop.
    /// </summary>
    internal double Elapsed,Time;
    internal Action<int> Request,Picked;
    internal bool Editing;
    internal int Selected;
    bool dragging;
    /// <summary>
    /// grabX/grabY is the pointer's offset inside the grabbed item, so the item does not jump to
    /// the cursor. dragX/dragY is the live top-left corner that Box uses while dragging.
    /// </summary>
    float grabX,grabY,dragX,dragY;
    /// <summary>
    /// Double buffering with all painting done in WM_PAINT avoids flicker from the frequent
    /// Invalidate calls, and ResizeRedraw repaints the room so its scale follows the control size.
    /// </summary>
    internal Action<int,int,int> MoveItem;    internal RoomSurface(PairContext context){pair=context;backdrop=Image.FromFile(Paths.Asset("room/room.png"));spookyBackdrop=Image.FromFile(Paths.Asset("halloween/room.png"));
			SetStyle(ControlStyles.OptimizedDoubleBuffer|ControlStyles.UserPaint|ControlStyles.AllPaintingInWmPaint|ControlStyles.ResizeRedraw,true);
			Cursor=Cursors.Hand;AccessibleName="Their interactive room";}
		Bitmap Atlas(string path){Bitmap value;if(!atlases.TryGetValue(path,out value)){value=new Bitmap(path);atlases.Add(path,value);}return value;}
		/// <summary>
		/// The scale is the smaller of the two ratios, so the whole room fits. For example, a 1920
		/// by 620 control gives scale 1 and ox 480, leaving equal bars on both sides.
		/// NearestNeighbor keeps the pixel art sharp.
		/// </summary>
		protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);if(State==null)return;var g=e.Graphics;g.SmoothingMode=SmoothingMode.AntiAlias;g.InterpolationMode=InterpolationMode.NearestNeighbor;g.PixelOffsetMode=PixelOffsetMode.Half;g.Clear(SoftTheme.Paper);var scale=Math.Min(Width/960F,Height/620F);float ox=(Width-960*scale)/2F,oy=(Height-620*scale)/2F;g.TranslateTransform(ox,oy);g.ScaleTransform(scale,scale);
			PixelArt.Prop(g,"room/presets/"+CozyExtras.RoomKey+(State.Life.HalloweenEnabled?"-halloween":"")+".png",new RectangleF(0,0,960,620));
			var life=State.Life;
			if(life.HalloweenEnabled){
				// NightDecorPlaced is a bit set: 1 is the portrait, 2 the runner and 4 the
				// cabinet.
				if((life.NightDecorPlaced&1)!=0)PixelArt.Prop(g,"halloween/decor/portrait.png",new RectangleF(620,150,105,130));
				if((life.NightDecorPlaced&2)!=0)PixelArt.Prop(g,"halloween/decor/runner.png",new RectangleF(450,535,290,75));
				if((life.NightDecorPlaced&4)!=0)PixelArt.Prop(g,"halloween/decor/cabinet.png",new RectangleF(734,350,145,155));
				if(life.NightRuns>0)PixelArt.Prop(g,"halloween/decor/letter.png",new RectangleF(545,143,60,48));
			}
			ExpressionArt.Sky(g,Appearance.Weather(),Time,life.QuietAnimations);
			PixelArt.World(g,"toybox",new RectangleF(95,420,110,110));
			// Furniture is drawn in the order 0, 2, 1, 3, so later items overlap earlier ones; Hit
			// checks the reverse order so the topmost item wins. Bit 1<<id in HomePlaced means
			// item id is placed, and Source picks that item's region in its sheet.
			foreach(int id in new[]{0,2,1,3})if((life.HomePlaced&(1<<id))!=0){var rect=Box(id);g.DrawImage(Atlas(Paths.Asset((life.HalloweenEnabled?"halloween/furniture/":"home/")+LifeRules.HomeKeys[id]+".png")),rect,Source(id),GraphicsUnit.Pixel);if(Editing){using(var pen=new Pen(id==Selected?SoftTheme.Title:SoftTheme.Muted,3)){g.DrawRectangle(pen,rect.X,rect.Y,rect.Width,rect.Height);}Art.Text(g,LifeRules.HomeNames[id],13,SoftTheme.Ink,new RectangleF(rect.X,rect.Y-24,220,24),FontStyle.Bold);}}
			// The cushion sits on item 1 when it is placed (bit 2); otherwise it goes to a fixed
			// spot.
			if(life.StoryRuns>0)Cushion(g,(life.HomePlaced&2)!=0?Box(1):new RectangleF(497,430,146,116));
			if(life.LampOn&&(life.HomePlaced&8)!=0){var lamp=Box(3);PixelArt.World(g,"glow",new RectangleF(lamp.X-45,lamp.Y-10,180,180));}
			if(life.CookieWaiting){
				PixelArt.World(g,"plate",new RectangleF(326,442,123,48));
				// Three cookies are drawn at x 350, 382 and 414, and OfferedSnack picks the sprite
				// name.
				for(int i=0;i<3;i++)Cookie(g,350+i*32,456,life.OfferedSnack);
			}
      // visit rises from 0 to 1 over the first 2 units of Elapsed and stays 0 when Kind is 0. For
      // example, Elapsed 1 gives 0.5, so Felix, with idle 230 and target 315, stands at 272.5.
      double visit=Kind==0?0:Math.Min(1,Elapsed/2.0);			for(int i=0;i<2;i++){
        // The target is beside item 2 for the bedroom kinds, beside item 1 for Kind 4 when it is
        // placed, closer together under an umbrella, and a default pair otherwise.
        bool bedroom=Kind==2||Kind==5;
        // x is interpolated between the idle x and the target x.
        double idleX=i==0?230:440,targetX=bedroom?Box(2).X+(i==0?-12:117):Kind==4&&(life.HomePlaced&2)!=0?Box(1).X+(i==0?-50:75):WeatherRules.Umbrella(SceneWeather)?(i==0?350:429):(i==0?315:465);
        float x=(float)(idleX+(targetX-idleX)*visit),y=bedroom?(float)(Box(2).Y-81):Kind==4&&(life.HomePlaced&2)!=0?(float)(Box(1).Bottom-190):310f;
				// Positions are clamped to the canvas, with baseY between 130 and 590 minus size.
				// mood picks the sprite row: 0 idle, 1 while walking in, then 3, 4 or 2 by scene.
				// frame picks the column, cycling 12 frames at 8 per unit of Time, or fixed at 0
				// when animations are quiet.
				float baseY=(float)(310+(y-310f)*visit);float size=i==0?182:199;x=Math.Max(8,Math.Min(952-size,x));baseY=Math.Max(130,Math.Min(590-size,baseY));int mood=Kind==0?0:Elapsed<2?1:Kind==1?3:bedroom?4:2;int frame=life.QuietAnimations?0:(int)(Time*8)%12;
        string who=i==0?"felix":"ravi";string outfit=Wardrobe.Normalize(i==0?State.FelixOutfit:State.RaviOutfit);string accessory=i==0?State.FelixAccessory:State.RaviAccessory;
        // Save isolates the translate and mirror. For Ravi, the extra translate by size before
        // flipping keeps the mirrored sprite inside the same box.
        var state=g.Save();g.TranslateTransform(x,baseY);if(i==1){g.TranslateTransform(size,0);g.ScaleTransform(-1,1);}
        g.DrawImage(Atlas(Wardrobe.Atlas(who,outfit)),new RectangleF(0,0,size,size),new Rectangle(frame*256,mood*256,256,256),GraphicsUnit.Pixel);
				// The face, costume and accessory layers reuse the body's frame and mood cell so
				// they line up with it.
				int face=Appearance.Current.ExpressiveFaces?ExpressionRules.Choose(mood,LifeRules.Mood(life,i,DateTime.Now.Hour,State.Interactions),Kind==0?0:LifeRules.RoutineMoment(Kind),Kind,SceneWeather,i,Elapsed):0;ExpressionArt.Draw(g,who,face,mood,frame,new RectangleF(0,0,size,size));
				int costume=i==0?State.Life.FelixCostume:State.Life.RaviCostume;if(costume>0)g.DrawImage(Atlas(Wardrobe.CostumeAtlas(who,costume)),new RectangleF(0,0,size,size),new Rectangle(frame*256,mood*256,256,256),GraphicsUnit.Pixel);
        if(accessory!="none")g.DrawImage(Atlas(Wardrobe.AccessoryAtlas(who,accessory)),new RectangleF(0,0,size,size),new Rectangle(frame*256,mood*256,256,256),GraphicsUnit.Pixel);if(i==1&&WeatherRules.Umbrella(SceneWeather))ExpressionArt.Umbrella(g,new RectangleF(0,0,size,size));
        g.Restore(state);
        if(bedroom&&Elapsed>2)PixelArt.Prop(g,life.HalloweenEnabled?"halloween/decor/blanket.png":"pixel/world/blanket.png",new RectangleF(x+38,baseY+136,size-70,40));
        if(Kind==3&&Elapsed>2)PixelArt.World(g,"sparkle",new RectangleF(x+115,baseY+122,35,40));
      }			if(Kind==6&&Elapsed>2){float ballX=life.QuietAnimations?490:(float)(490+Math.Sin((Elapsed-2)*1.8)*65);PixelArt.World(g,"ball",new RectangleF(ballX,463,36,36));}
      if(Kind==7&&Elapsed>2)PixelArt.World(g,"plushie",new RectangleF(462,439,66,66));
			Art.Text(g,"FELIX + RAVI",15,Color.FromArgb(90,74,99),new RectangleF(24,18,220,36),FontStyle.Bold);
			Art.Text(g,life.LampOn?"a little warmth":"a softer evening",14,Color.FromArgb(90,74,99),new RectangleF(620,18,300,36),FontStyle.Regular);}
		static void Cookie(Graphics g,float x,float y,int flavor){PixelArt.World(g,"cookie"+flavor,new RectangleF(x,y,26,19));}
		static Rectangle Source(int id){int[] x={20,38,168,380},y={190,132,138,30};return new Rectangle(x[id],y[id],HomeLifeRules.Widths[id],HomeLifeRules.Heights[id]);}
		/// <summary>
		/// During a drag the selected item follows dragX/dragY, so painting and hit testing both
		/// see the preview. Otherwise the stored RoomX/RoomY values go through HomeLifeRules.
		/// </summary>
		RectangleF Box(int id){var life=State.Life;float x=dragging&&Selected==id?dragX:HomeLifeRules.X(id,life.RoomX[id]),y=dragging&&Selected==id?dragY:HomeLifeRules.Y(id,life.RoomY[id]);return new RectangleF(x,y,HomeLifeRules.Widths[id],HomeLifeRules.Heights[id]);}
		/// <summary>
		/// PointInRoom inverts the paint transform: it subtracts the centring offset, then divides
		/// by the scale.
		/// </summary>
		static void Cushion(Graphics g,RectangleF seat){float x=seat.X+39,y=seat.Y+26;using(Brush outline=new SolidBrush(Color.FromArgb(120,88,147)))g.FillRectangle(outline,x,y,64,36);using(Brush fill=new SolidBrush(Color.FromArgb(226,200,237)))g.FillRectangle(fill,x+4,y+4,56,28);using(Brush gold=new SolidBrush(Color.FromArgb(255,230,157))){g.FillRectangle(gold,x+28,y+9,8,18);g.FillRectangle(gold,x+23,y+14,18,8);}}		PointF PointInRoom(MouseEventArgs e){var scale=Math.Min(Width/960F,Height/620F);return new PointF((e.X-(Width-960*scale)/2)/scale,(e.Y-(Height-620*scale)/2)/scale);}
		/// <summary>
		/// Returns -1 when no placed item is under the point.
		/// </summary>
		int Hit(float x,float y){foreach(int id in new[]{3,1,2,0})if((State.Life.HomePlaced&(1<<id))!=0&&Box(id).Contains(x,y))return id;return -1;}
		/// <summary>
		/// Selection only happens in editing mode with the left button. Capturing the mouse keeps
		/// move and up events arriving even outside the control.
		/// </summary>
		protected override void OnMouseDown(MouseEventArgs e){base.OnMouseDown(e);if(!Editing||State==null||e.Button!=MouseButtons.Left)return;var point=PointInRoom(e);int hit=Hit(point.X,point.Y);if(hit<0)return;Selected=hit;if(Picked!=null)Picked(hit);var rect=Box(hit);grabX=point.X-rect.X;grabY=point.Y-rect.Y;dragX=rect.X;dragY=rect.Y;dragging=true;Capture=true;Invalidate();}
		/// <summary>
		/// The raw position goes through NormalX/NormalY and back, so the preview matches what
		/// release will store.
		/// </summary>
		protected override void OnMouseMove(MouseEventArgs e){base.OnMouseMove(e);if(!dragging)return;var point=PointInRoom(e);dragX=HomeLifeRules.X(Selected,HomeLifeRules.NormalX(Selected,point.X-grabX));dragY=HomeLifeRules.Y(Selected,HomeLifeRules.NormalY(Selected,point.Y-grabY));Invalidate();}
		/// <summary>
		/// MoveItem receives the normalized values, not pixel coordinates.
		/// </summary>
		protected override void OnMouseUp(MouseEventArgs e){base.OnMouseUp(e);if(!dragging)return;int id=Selected,x=HomeLifeRules.NormalX(id,dragX),y=HomeLifeRules.NormalY(id,dragY);dragging=false;Capture=false;if(MoveItem!=null)MoveItem(id,x,y);Invalidate();}
		/// <summary>
		/// If capture is lost mid-drag, the drag is dropped without calling MoveItem, so the stored
		/// position stays unchanged.
		/// </summary>
		protected override void OnMouseCaptureChanged(EventArgs e){base.OnMouseCaptureChanged(e);if(!Capture&&dragging){dragging=false;Invalidate();}}
		protected override void OnMouseClick(MouseEventArgs e){
			base.OnMouseClick(e);if(Editing||State==null||Request==null)return;var point=PointInRoom(e);
			// Halloween hotspots are tested first and return -16, -17 or -18, so they take
			// precedence over any furniture underneath.
			if(State.Life.HalloweenEnabled){if(point.X>=250&&point.X<=290&&point.Y>=145&&point.Y<=190){Request(-16);return;}if(point.X>=575&&point.X<=630&&point.Y>=94&&point.Y<=139){Request(-17);return;}if(point.X>=65&&point.X<=145&&point.Y>=556&&point.Y<=605){Request(-18);return;}}
			int hit=Hit(point.X,point.Y);
			if(hit==3){Request(-1);return;}
      if(hit==2){Request(5);return;}
      if(hit==1){Request(4);return;}
      // In the remaining areas, the toybox region sends 6, and the plate area sends 1 when a
      // cookie is waiting and -2 otherwise.
      if(point.X>90&&point.X<210&&point.Y>420){Request(6);return;}
      if(point.X>275&&point.X<510&&point.Y>420)Request(State.Life.CookieWaiting?1:-2);
    }
    /// <summary>
    /// Releases the control's own images and every cached atlas.
    /// </summary>
    protected override void Dispose(bool disposing){if(disposing){backdrop.Dispose();spookyBackdrop.Dispose();foreach(var atlas in atlases.Values)atlas.Dispose();}base.Dispose(disposing);}
  }
}
