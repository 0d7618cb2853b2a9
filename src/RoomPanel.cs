/*
 * Hosts the home room window: a RoomSurface scene, a speech line, a status line and a panel of
 * buttons that each send an integer code to Request. A 50 ms timer runs Tick, which advances its
 * own clock only while the window has focus. Tick plays a running moment's four dialogue lines and
 * banks it through the economy once it ends. Otherwise it shows idle chatter, or starts weather
 * moments and routines through Request. The fields kind, token, started, idleLine and the next*
 * timestamps all count in that focused-time clock and are shared by Request, RoomChatter and Tick.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Forms;

namespace ZalveRia
{
internal sealed class RoomPanel : Form
{
 private readonly PairContext pair;
 private readonly RoomSurface scene;
 private readonly Label line;
 private readonly Label status;
 private readonly Timer timer;
 /// <summary>
 /// Real elapsed time. Tick turns the difference between readings into a clamped step added to
 /// time.
 /// </summary>
 private readonly Stopwatch clock=Stopwatch.StartNew();
 private readonly List<Control> arrangeControls=new List<Control>();
 /// <summary>
 /// Until this time value, Tick starts no automatic weather moment or routine. Clue inspections
 /// push it ten seconds ahead.
 /// </summary>
 private double manualQuietUntil;
 /// <summary>
 /// Seconds counted only while the window is active and not minimised. Every schedule field below
 /// is compared against this.
 /// </summary>
 private double time;
 private double last;
 private double started;
 private double chatterStarted;
 private double nextRoutine=25,nextChatter=9;
 /// <summary>
 /// Picks which of the two speakers opens the current moment. The dialogue source and the
 /// alternating name prefix both use it.
 /// </summary>
 private int sceneStarter;
 private readonly ConversationTurns turns;
 private readonly ConversationTurns idleTurns;
 /// <summary>
 /// Id of the last chatter line shown, passed to the pickers each time. -1 before any line has been
 /// chosen.
 /// </summary>
 private int lastChatter=-1;
 private ChatterLine idleLine;
 /// <summary>
 /// kind is 0 when no moment is running, and otherwise the routine code that indexes
 /// LifeRules.RoutineNames. snack is fixed when the moment starts and handed to CompleteRoom.
 /// </summary>
 private int kind=0,snack=0;
 private long lastWeatherStamp;
 /// <summary>
 /// -1 means the running moment uses routine dialogue. Otherwise it holds the weather index that
 /// selects weather dialogue.
 /// </summary>
 private int weatherScene=-1;
 private double lastWeatherAt=-300;
 /// <summary>
 /// A new GUID per started moment, handed to CompleteRoom when the moment finishes and cleared when
 /// it ends.
 /// </summary>
 private string token="";
 /// <summary>
 /// Set on close so that a Tick arriving after the timer is disposed does nothing.
 /// </summary>
 private bool closed;
 /// <summary>
 /// Codes -12 to -8 are the arrange controls. They stay hidden until arrange mode turns on, and
 /// Request also refuses them outside that mode. Codes -18 to -15 explore, -7 and -6 open panels,
 /// -5 toggles arranging, and positive codes start moments.
 /// </summary>
 internal RoomPanel(PairContext context){pair=context;turns=new ConversationTurns(pair.Random.Next(2));idleTurns=new ConversationTurns(pair.Random.Next(2));Text="Their little home · 2.1.0";Font=new Font("Tahoma",10);ClientSize=new Size(900,760);MinimumSize=new Size(630,540);StartPosition=FormStartPosition.CenterParent;ShowIcon=false;TopMost=true;var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,Padding=new Padding(18)};layout.RowStyles.Add(new RowStyle(SizeType.Percent,100));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,88));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,42));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,164));Controls.Add(layout);scene=new RoomSurface(pair);layout.Controls.Add(scene,0,0);scene.Dock=DockStyle.Fill;scene.Request=Request;scene.MoveItem=MoveItem;line=new SpeechLabel{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,ForeColor=SoftTheme.Ink,Font=new Font("Tahoma",12)};status=new Label{Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,ForeColor=SoftTheme.Muted};layout.Controls.Add(line,0,1);layout.Controls.Add(status,0,2);var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=true,AutoScroll=true};layout.Controls.Add(actions,0,3);Action<string,int> addButton=(text,id)=>{var button=new OverviewButton{Text=text,Width=193,Height=40,Margin=new Padding(4)};actions.Controls.Add(button);if(id>=-12&&id<=-8){arrangeControls.Add(button);button.Visible=false;}button.Click+=(s,e)=>Request(id);};addButton("Candlelit Secrets + quests",-15);addButton("Inspect the window seal",-16);addButton("Read the shelf note",-17);addButton("Check the loose tile",-18);addButton("Episode 1 · play / resume",-7);addButton("Their little memories",-6);addButton("Arrange furniture · on / off",-5);addButton("Leave cookies on the table",-2);addButton("Share the cookies now",1);addButton("Tuck them in",5);addButton("Switch the moon lamp",-1);addButton("Fix a crooked collar",3);addButton("Save a seat",4);addButton("Buy + place furniture",-3);addButton("Roll a ball",6);addButton("Share a plushie",7);addButton("Room colors + sounds",-4);addButton("End this moment",0);
 // The combo's item order matches furniture ids, so SelectedIndex is used directly as the id for
 // moves.
 var selected=new ComboBox{Width=193,DropDownStyle=ComboBoxStyle.DropDownList,Margin=new Padding(4)};selected.Items.AddRange(LifeRules.HomeNames);selected.SelectedIndex=0;
 selected.SelectedIndexChanged+=(s,e)=>{scene.Selected=selected.SelectedIndex;scene.Invalidate();};
 // Clicking an item in the scene sets the combo's index, which raises SelectedIndexChanged and
 // writes the id back to scene.Selected.
 actions.Controls.Add(selected);arrangeControls.Add(selected);selected.Visible=false;scene.Picked=id=>{selected.SelectedIndex=id;};
 // A failure in the first RoomAction call only shows in the status line, and the window still
 // opens. On first show the height is clamped to the working area minus 20: a 720 px area gives
 // 700 px, placed 10 px below its top.
 addButton("Move selected left",-9);addButton("Move selected right",-10);addButton("Move selected up",-11);addButton("Move selected down",-12);addButton("Reset room layout",-8);try{pair.Economy.RoomAction(0);}catch(Exception ex){status.Text=ex.Message;}scene.State=pair.Economy.Snapshot();line.Text="A little place to come back to.";status.Text="Tap the table, bed, beanbag, or lamp. Room actions also work while the overlay is hidden.";timer=new Timer{Interval=50};timer.Tick+=(s,e)=>Tick();timer.Start();Shown+=(s,e)=>{Native.StyleWindow(Handle);Rectangle work=Screen.FromControl(this).WorkingArea;if(Height>work.Height-20){Height=work.Height-20;Top=work.Top+10;}};FormClosed+=(s,e)=>{closed=true;timer.Stop();timer.Dispose();};}
 /// <summary>
 /// The order of checks matters. Exploring and panels are refused while a moment runs or arranging
 /// is on, moves need arrange mode, and positive codes are refused while arranging. Codes -4, -1,
 /// -3 and 0 still pass in arrange mode. For clues, index = -value-16, so -16, -17 and -18 give 0,
 /// 1 and 2. The clue becomes a replyless idle line that RoomChatter keeps showing. Code 0 clears
 /// the moment without CompleteRoom, so no reward is given. Codes 2 and 5 need bit 4 of HomePlaced.
 /// Share-now leaves cookies first if none are waiting.
 /// </summary>
 private void Request(int value){try{if(value>=-18&&value<=-15){if(kind!=0||scene.Editing){status.Text="Finish this moment or finish arranging before exploring.";return;}if(value==-15){using(var secrets=new NightPanel(pair,false))secrets.ShowDialog(this);scene.State=pair.Economy.Snapshot();}else{int index=-value-16;long reward=pair.Economy.FindNightClue(index);string text=NightRules.ClueText(index);line.Text=text;idleLine=new ChatterLine{Id=3000+index,Actor=index==1?0:1,Text=text.Substring(text.IndexOf(':')+1).Trim(),Reply="",Topic="clue"};chatterStarted=time;status.Text=reward>0?"Clue kept. +"+reward+" Candy.":"A clue you already kept.";}manualQuietUntil=time+10;nextRoutine=time+25;nextChatter=time+15;scene.Invalidate();return;}if(value==-6||value==-7){if(kind!=0||scene.Editing){status.Text="Finish this moment or finish arranging first.";return;}idleLine=null;nextChatter=time+20;using(var story=new HomeLifePanel(pair,value==-7))story.ShowDialog(this);scene.State=pair.Economy.Snapshot();scene.Invalidate();nextRoutine=time+25;return;}if(value==-5){if(kind!=0){status.Text="End this moment before arranging.";return;}scene.Editing=!scene.Editing;foreach(Control control in arrangeControls)control.Visible=scene.Editing;idleLine=null;nextChatter=time+20;nextRoutine=time+25;status.Text=scene.Editing?"Arrange mode: drag placed furniture, or select an item and use the move buttons. Switch this mode off to play.":"Layout saved. Tap furniture to use it.";scene.Invalidate();return;}if(value<=-8&&value>=-12){if(!scene.Editing){status.Text="Switch Arrange furniture on first.";return;}if(value==-8){pair.Economy.ResetFurniture();scene.State=pair.Economy.Snapshot();scene.Invalidate();status.Text="Default room layout restored.";return;}int id=scene.Selected;var room=pair.Economy.Snapshot().Life;double nx=HomeLifeRules.X(id,room.RoomX[id]),ny=HomeLifeRules.Y(id,room.RoomY[id]);nx+=value==-9?-20:value==-10?20:0;ny+=value==-11?-20:value==-12?20:0;MoveItem(id,HomeLifeRules.NormalX(id,nx),HomeLifeRules.NormalY(id,ny));return;}if(scene.Editing&&value>0){status.Text="Switch Arrange furniture off to start a moment.";return;}if(value==-4){using(var extras=new ExtraPanel())extras.ShowDialog(this);scene.Invalidate();return;}if(value==-1){pair.Economy.RoomAction(2);scene.State=pair.Economy.Snapshot();status.Text=scene.State.Life.LampOn?"A warm little glow.":"A softer evening.";return;}if(value==-3){pair.OpenLife(true);scene.State=pair.Economy.Snapshot();return;}if(value==0){idleLine=null;nextChatter=time+20;weatherScene=-1;kind=0;token="";line.Text="We can stay here a little longer.";status.Text="Moment ended. No completion reward.";nextRoutine=time+30;return;}if(kind!=0){status.Text="Let this little moment finish, or choose End this moment.";return;}var life=pair.Economy.Snapshot().Life;if(value==-2){pair.Economy.RoomAction(1);status.Text="Cookies left on the table. They will notice while routines are enabled, or choose Share now.";nextRoutine=time+5;return;}if((value==2||value==5)&&(life.HomePlaced&4)==0){status.Text="Place the little shared bed in Decorate their home first.";return;}if(value==1&&!life.CookieWaiting){pair.Economy.RoomAction(1);life=pair.Economy.Snapshot().Life;}weatherScene=-1;idleLine=null;sceneStarter=turns.Next();kind=value;snack=value==1?life.OfferedSnack:life.SnackKind;token=Guid.NewGuid().ToString("N");started=time;scene.Kind=kind;scene.Elapsed=0;status.Text=LifeRules.RoutineNames[kind]+" · A reward arrives after the whole scene.";}catch(Exception ex){status.Text=ex.Message;}}
 /// <summary>
 /// Saves the new position and reloads the snapshot. A failure goes only to the status line, and
 /// the scene is redrawn either way.
 /// </summary>
 private void MoveItem(int id,int x,int y){try{pair.Economy.MoveFurniture(id,x,y);scene.State=pair.Economy.Snapshot();status.Text=LifeRules.HomeNames[id]+" moved · layout saved.";}catch(Exception ex){status.Text=ex.Message;}scene.Invalidate();}
 /// <summary>
 /// Returns true while an idle line is on screen or has just been chosen. Tick then skips automatic
 /// moments for that tick.
 /// </summary>
 private bool RoomChatter()
 {
  if(!CozyExtras.Current.Chatter||!pair.Settings.Speech) return false;
  if(idleLine!=null)
  {
   double age=time-chatterStarted;
   bool hasReply=idleLine.Reply.Length>0;
   // With a reply, the first line shows from 0 to 4.8 s and the reply from 4.8 to 9.4 s. Without a
   // reply, the line clears after 4.6 s.
   bool reply=hasReply&&age>=4.80;
   if(age<(hasReply?9.40:4.60))
   {
    // The reply is spoken by the other actor, since actors are 0 and 1.
    int replyActor=reply?1-idleLine.Actor:idleLine.Actor;
    line.Text=(replyActor==0?"Felix: ":"Ravi: ")+(reply?idleLine.Reply:idleLine.Text);
    return true;
   }
   idleLine=null;
  }
  if(time<nextChatter) return false;
  int actor=idleTurns.Next();
  // When the Halloween flag is on, about one try in three picks a candlelit line. Otherwise, or if
  // that gives null, about one in four tries a remembered line, and then the general picker by
  // hour and weather.
  idleLine=scene.State.Life.HalloweenEnabled&&pair.Random.Next(3)==0?ChatterRules.Candlelit(scene.State.Life,actor,pair.Random.Next(),lastChatter):null;
  if(idleLine==null&&pair.Random.Next(4)==0) idleLine=ChatterRules.Remember(pair.Economy.Snapshot().Life,actor,pair.Random.Next(),lastChatter);
  if(idleLine==null) idleLine=ChatterRules.Pick(pair.Chatter.Lines,actor,DateTime.Now.Hour,Appearance.Weather(),true,pair.Random.Next(),lastChatter);
  if(idleLine==null) return false;
  lastChatter=idleLine.Id;
  chatterStarted=time;
  nextChatter=time+ChatterRules.Delay(CozyExtras.Current.ChatterPace,pair.Random.Next());
  line.Text=(actor==0?"Felix: ":"Ravi: ")+idleLine.Text;
  return true;
 }
 private void Tick()
 {
  if(closed) return;
  double stopwatchSeconds=clock.Elapsed.TotalSeconds;
  // The step is clamped to 0–0.15 s, so a 2 s stall adds only 0.15 s. last is updated before the
  // focus check, so unfocused time is dropped rather than added later.
  double dt=Math.Min(.15,Math.Max(0,stopwatchSeconds-last));
  last=stopwatchSeconds;
  if((!ReferenceEquals(ActiveForm,this)&&!ContainsFocus)||WindowState==FormWindowState.Minimized) return;
  time+=dt;scene.Time=time;scene.State=pair.Economy.Snapshot();scene.Kind=kind;scene.SceneWeather=weatherScene;if(scene.Editing){scene.Invalidate();return;}if(kind>0){double elapsed=time-started;scene.Elapsed=elapsed;var source=weatherScene>=0?DialogueLines.Weather(weatherScene,sceneStarter):DialogueLines.Routine(scene.State.Life,kind,sceneStarter);int index=Math.Max(0,Math.Min(3,(int)((elapsed-2)/3.8)));string text=source[index];line.Text=((index+sceneStarter)%2==0?"Felix: ":"Ravi: ")+text;if(elapsed>=17.3){try{long candy=pair.Economy.CompleteRoom(token,kind,snack);status.Text=candy>0?"A little moment kept. +"+candy+" "+pair.Economy.Snapshot().Currency:"A little moment kept.";}catch(Exception ex){status.Text="Couldn't save that moment: "+ex.Message;}weatherScene=-1;kind=0;token="";nextRoutine=time+38;line.Text="Home feels better with you here.";scene.State=pair.Economy.Snapshot();}}else if(!RoomChatter()&&time>=manualQuietUntil){if(scene.State.Life.Routines&&pair.Settings.Moments&&Appearance.Current.WeatherMoments&&WeatherRules.Offer(Appearance.Weather(),Appearance.Current.Fetched,lastWeatherStamp,time,lastWeatherAt)){int weather=Appearance.Weather();Request(4);if(kind==4){weatherScene=weather;lastWeatherStamp=Appearance.Current.Fetched;lastWeatherAt=time;status.Text=WeatherRules.Names[weather]+" · A little weather moment.";}}else if(scene.State.Life.Routines&&pair.Settings.Moments&&time>=nextRoutine){nextRoutine=time+40;Request(LifeRules.RoutinePick(scene.State.Life,DateTime.Now.Hour,pair.Random.Next()));}}scene.Invalidate();}
}
}
