/*
 * Launches and supervises the external video engine process and embeds its windows into this form;
 * it also runs a hidden standby mode that can be woken and sent back to sleep. StartEngine and
 * StartEngineCore build the command line from the args list (kept by Get, Set and UpdateOptions),
 * place the process in a job object, feed each stderr line to StandbyEngineLine and the
 * diagnostics, and hook window events so ContainWindow can reparent new engine windows. Attach
 * checks the engine's state and embeds its windows, and falls back to ScheduleAutoReconnect;
 * AutoReconnectTick later turns a due attempt into Restart. Standby wakes through a named event
 * (ActivateStandby) and returns to sleep through the same name plus "-pause" (ReturnToStandby),
 * with standbyEnding as a one-shot end flag shared with the stderr thread.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

internal partial class SelteBexPlayer : Form { 
/// <summary>
/// Runs on the stderr reader thread through the ErrorDataReceived handler, so it only prints or
/// posts work to the UI thread. It does nothing unless a standby event name is set. The marker
/// "SELTEBEX_STANDBY_FIRST_FRAME ms=" is 32 characters long, which is why parsing starts at p+32
/// and keeps only the leading digits: "...ms=845 fps" prints SELTEBEX_STANDBY_ACTIVE:845, and a
/// marker with no digits prints nothing.
/// </summary>
void StandbyEngineLine(string line){
 if(line==null||standbyEvent==null)return;
 // A terminated connection ends a hidden standby; after activation EndHiddenStandby ignores it.
 if(line.IndexOf("Connection terminated",StringComparison.OrdinalIgnoreCase)>=0){EndHiddenStandby();return;}
 // Only the sent=0 forms count as ready: "SELTEBEX_STANDBY_READY sent=1" prints nothing. An
 // unsupported report closes the window only while it is still hidden and not yet activated.
 if(line.Contains("SELTEBEX_STANDBY_READY sent=0")||line.Contains("SELTEBEX_STANDBY_REPAUSED sent=0"))Console.WriteLine("SELTEBEX_STANDBY_READY");
 else if(line.Contains("SELTEBEX_STANDBY_UNSUPPORTED")){Console.WriteLine("SELTEBEX_STANDBY_UNSUPPORTED");if(standbyHidden&&!standbyActivated){try{BeginInvoke(new Action(delegate{hardClose=true;Close();}));}catch{}}}
 else{int p=line.IndexOf("SELTEBEX_STANDBY_FIRST_FRAME ms=");if(p>=0){int ms;if(Int32.TryParse(new string(line.Substring(p+32).TakeWhile(char.IsDigit).ToArray()),out ms))Console.WriteLine("SELTEBEX_STANDBY_ACTIVE:"+ms);}}
}
/// <summary>
/// Interlocked.Exchange makes this one-shot: the first caller sets standbyEnding to 1 and prints
/// ENDED, and every later caller returns at once. The close is posted to the UI thread and
/// re-checks closing there, and a failure to post is ignored.
/// </summary>
void EndHiddenStandby(){if(!standbyHidden||standbyActivated||closing||Interlocked.Exchange(ref standbyEnding,1)!=0)return;Console.WriteLine("SELTEBEX_STANDBY_ENDED");try{BeginInvoke(new Action(delegate{if(!closing){hardClose=true;Close();}}));}catch{}}
/// <summary>
/// Returns true when the line was consumed as a standby command. This only happens while hidden and
/// not yet activated; otherwise the line is left unhandled. Both actions are posted to the UI
/// thread.
/// </summary>
bool StandbyCommand(string line){
 if(!standbyHidden||standbyActivated)return false;
 if(line=="prepare-failed"){try{BeginInvoke(new Action(delegate{hardClose=true;Close();}));}catch{}return true;}
 if(line=="activate"||line=="focus"){try{BeginInvoke(new Action(ActivateStandby));}catch{}return true;}
 return false;
}
/// <summary>
/// The named event must be opened and set before any visible state changes; if either step fails,
/// the standby is ended instead. After activation the window timer runs at 50 ms, and
/// ReturnToStandby sets it back to 1000.
/// </summary>
void ActivateStandby(){
 if(!standbyHidden||standbyActivated||closing||Interlocked.CompareExchange(ref standbyEnding,0,0)!=0)return;
 try{using(EventWaitHandle handle=EventWaitHandle.OpenExisting(standbyEvent)){if(!handle.Set()){EndHiddenStandby();return;}}}catch{EndHiddenStandby();return;}
 // EndHiddenStandby can win a race from the stderr thread while the event is being set, so
 // standbyEnding is read again before the window is revealed.
 if(Interlocked.CompareExchange(ref standbyEnding,0,0)!=0)return;
 standbyActivated=true;standbyHidden=false;windowTimer.Interval=50;clipboardTimer.Start();networkTimer.Start();audioTimer.Start();SyncAudio();Opacity=1;RaisePopup();InstallCloseKey();FocusVideo();
}
/// <summary>
/// The owner must be exactly nine digits: "123456789" switches the audio preference, while
/// "12345678" or "12345678a" is ignored.
/// </summary>
void StandbySetOwner(string owner){if(!System.Text.RegularExpressions.Regex.IsMatch(owner,"^\\d{9}$"))return;audioPreference=OwnerAudioFile(owner);SyncAudio();}
/// <summary>
/// Returns false and changes nothing unless policy allows it and the session is activated, visible
/// and has a live engine with an embedded video window. The pause event is opened before any state
/// changes, so a missing event leaves the session as it was.
/// </summary>
bool ReturnToStandby(){
 // Allowed when WorkshopStandbyAllowed is true, or when SELTEBEX_STANDBY_RETURN is "1" and the
 // session is neither member-deferred nor trial-limited.
 if(!WorkshopStandbyAllowed()&&(Environment.GetEnvironmentVariable("SELTEBEX_STANDBY_RETURN")!="1"||memberDeferred||trialLimited))return false;
 if(standbyEvent==null||!standbyActivated||standbyHidden||closing||parking||parked||video==IntPtr.Zero||!IsWindow(video)||engine==null||engine.HasExited)return false;
 EventWaitHandle pause;try{pause=EventWaitHandle.OpenExisting(standbyEvent+"-pause");}catch{return false;}
 using(pause){
  // Timers stop and the engine's audio is muted first. Fullscreen and window-full are then undone,
  // restoring the saved bounds, topmost flag, border and toolbars, so the next activation starts
  // from a normal window.
  ResetClipboardSync();clipboardTimer.Stop();networkTimer.Stop();audioTimer.Stop();
  try{SessionAudio.SetMuted(engine.Id,true);}catch{}
  if(fullscreen){fullscreen=false;fullscreenTimer.Stop();if(exitOverlay!=null)exitOverlay.Hide();TopMost=previousTopMost;FormBorderStyle=FormBorderStyle.Sizable;Bounds=windowBounds;bar.Visible=true;state.Visible=true;}
  if(windowFull){EndWindowFull();WindowState=FormWindowState.Normal;}
  // The flags flip before Hide, and the window timer slows to 1000 ms to match hidden mode. If the
  // pause event cannot be set, the standby is ended, but the method still returns true.
  standbyActivated=false;standbyHidden=true;RemoveCloseKey();windowTimer.Interval=1000;Hide();
  Console.WriteLine("SELTEBEX_STANDBY_RETURNING");
  if(!pause.Set())EndHiddenStandby();
 }
 return true;
}
 /// <summary>
 /// Falls back to the first item when the selected value is not among the values.
 /// </summary>
 void AddCombo(FlowLayoutPanel p,string title,ComboBox box,string[] values,string selected){ p.Controls.Add(new Label{Text=title,AutoSize=true,Padding=new Padding(0,6,0,0)}); box.DropDownStyle=ComboBoxStyle.DropDownList; box.Width=74; box.Items.AddRange(values); box.SelectedItem=selected; if(box.SelectedIndex<0)box.SelectedIndex=0; p.Controls.Add(box);} 
 /// <summary>
 /// A named tier appears only for an exact resolution and FPS pair (480p/12, 720p/24, 1080p/60);
 /// any other pair shows the custom label. Any resolution other than 480p or 720p shows 1920×1080.
 /// Example: 720p at 30 FPS gives the custom label · 1280×720 · 30 FPS.
 /// </summary>
 string QualitySummary(){ return (resolution.Text=="480p"&&fps.Text=="12"?"저화질":(resolution.Text=="720p"&&fps.Text=="24"?"중화질":(resolution.Text=="1080p"&&fps.Text=="60"?"고화질":"개별 설정")))+" · "+(resolution.Text=="480p"?"854×480":(resolution.Text=="720p"?"1280×720":"1920×1080"))+" · "+fps.Text+" FPS"; }
 /// <summary>
 /// The button and its handlers are created once. Clicking again brings an open dialog to the front
 /// instead of making a second one, and the dialog is disposed when the main form closes.
 /// </summary>
 void AddQualityMenu(){
  if(qualityButton==null){qualityButton=new Button{Name="quality-settings",Text="화질 설정",AutoSize=true,AccessibleName="이 PC 화질 설정"};qualityButton.Click+=delegate{if(qualityDialog!=null&&!qualityDialog.IsDisposed){qualityDialog.Activate();}else{qualityDialog=CreateQualitySettings();qualityDialog.Show(this);}};
   FormClosed+=delegate { if (qualityDialog != null) qualityDialog.Dispose(); };}
  bar.Controls.Add(qualityButton);
 }
 /// <summary>
 /// Builds a non-modal dialog in which a preset box drives three detail boxes. Picking a preset
 /// fills in the details, and changing any detail switches the preset to custom (index 3). The
 /// captured syncing flag stops the preset's own writes from flipping it back to custom.
 /// </summary>
 Form CreateQualitySettings(){
  var dialog=new Form{Text="quavito · 이 PC 화질 설정",ClientSize=new System.Drawing.Size(456,294),FormBorderStyle=FormBorderStyle.FixedDialog,MaximizeBox=false,MinimizeBox=false,ShowInTaskbar=false,StartPosition=FormStartPosition.CenterParent,Font=new System.Drawing.Font("맑은 고딕",9f)};
  var layout=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(14),ColumnCount=2,RowCount=6};layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,90));layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
  var note=new Label{Text="선택한 PC의 영상만 변경합니다.\n적용하면 이 창의 영상이 잠시 다시 연결됩니다.",Dock=DockStyle.Fill,AutoSize=true,Padding=new Padding(0,0,0,10)};layout.Controls.Add(note,0,0);layout.SetColumnSpan(note,2);
  var profile=new ComboBox{Name="quality-preset",DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};profile.Items.AddRange(new object[]{"고화질 · 1080p · 60FPS · 15Mbps","중화질 · 720p · 24FPS · 5Mbps","저화질 · 480p · 12FPS · 3Mbps","직접 설정"});
  // Any resolution other than 480p or 720p selects the 1080p entry.
  var size=new ComboBox{Name="quality-resolution",DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};size.Items.AddRange(new object[]{"480p · 854×480","720p · 1280×720","1080p · 1920×1080"});size.SelectedIndex=resolution.Text=="480p"?0:(resolution.Text=="720p"?1:2);
  var frames=new ComboBox{Name="quality-fps",DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};frames.Items.AddRange(new object[]{"6","12","24","30","60","90","120"});frames.SelectedItem=fps.Text;
  var bandwidth=new ComboBox{Name="quality-mbps",DropDownStyle=ComboBoxStyle.DropDownList,Dock=DockStyle.Fill};bandwidth.Items.AddRange(new object[]{"1","2","3","5","10","15","20","30","50"});bandwidth.SelectedItem=rate.Text;
  // A preset is chosen only when resolution, FPS and Mbps all match it; for example 720p/24/10
  // opens as custom.
  profile.SelectedIndex=resolution.Text=="1080p"&&fps.Text=="60"&&rate.Text=="15"?0:(resolution.Text=="720p"&&fps.Text=="24"&&rate.Text=="5"?1:(resolution.Text=="480p"&&fps.Text=="12"&&rate.Text=="3"?2:3));
  var syncing=false;EventHandler changed=delegate{if(!syncing)profile.SelectedIndex=3;};size.SelectedIndexChanged+=changed;frames.SelectedIndexChanged+=changed;bandwidth.SelectedIndexChanged+=changed;
  // Preset 0 maps to 1080p/60/15, preset 1 to 720p/24/5 and preset 2 to 480p/12/3; custom leaves
  // the details alone.
  profile.SelectedIndexChanged+=delegate{if(profile.SelectedIndex==3)return;syncing=true;size.SelectedIndex=profile.SelectedIndex==0?2:(profile.SelectedIndex==1?1:0);frames.SelectedItem=profile.SelectedIndex==0?"60":(profile.SelectedIndex==1?"24":"12");bandwidth.SelectedItem=profile.SelectedIndex==0?"15":(profile.SelectedIndex==1?"5":"3");syncing=false;};
  string[] labels={"연결 방식","해상도","FPS","영상 대역폭"};Control[] controls={profile,size,frames,bandwidth};
  // Row 0 holds the note, rows 1 to 4 each hold a label and a control, and row 5 holds the
  // buttons.
  for(int i=0;i<controls.Length;i++){layout.Controls.Add(new Label{Text=labels[i],AutoSize=true,Padding=new Padding(0,5,0,0)},0,i+1);layout.Controls.Add(controls[i],1,i+1);} 
  var buttons=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,AutoSize=true,Padding=new Padding(0,12,0,0)};
  var close=new Button{Text="닫기",AutoSize=true};close.Click+=delegate{dialog.Close();};
  // The resolution token is the text before the first space, so "720p · 1280×720" gives "720p".
  // The dialog closes only when ApplyQuality returns true.
  var apply=new Button{Name="quality-apply",Text="이 PC에 적용",AutoSize=true};apply.Click+=delegate{if(ApplyQuality(size.Text.Split(' ')[0],int.Parse(frames.Text),int.Parse(bandwidth.Text)))dialog.Close();};
  buttons.Controls.Add(close);buttons.Controls.Add(apply);layout.Controls.Add(buttons,0,5);layout.SetColumnSpan(buttons,2);dialog.Controls.Add(layout);dialog.CancelButton=close;
  PortalBrand.Dark(dialog);PortalLocale.Attach(dialog);
  return dialog;
 }
/// <summary>
/// Returns true only when the engine is running with the requested settings. Each value must appear
/// in the main window's own resolution, FPS and Mbps lists. While fast standby is not opened
/// directly, or while waiting, parking or closing, the request is refused.
/// </summary>
bool ApplyQuality(string size,int frames,int bandwidth){
 if(fastStandby&&(!fastDirect||!fastOpened))return false;
 if(waitingReady||parking||parked||closing){state.Text="원격 화면이 연결된 뒤 화질을 변경해 주세요.";return false;}
 bool valid=new[]{"480p","720p","1080p"}.Contains(size)&&fps.Items.Contains(frames.ToString())&&rate.Items.Contains(bandwidth.ToString());
 if(!valid)return false;
 // Unchanged settings with a live engine are accepted without a reconnect.
 if(resolution.Text==size&&fps.Text==frames.ToString()&&rate.Text==bandwidth.ToString()&&engine!=null&&!engine.HasExited)return true;
 resolution.SelectedItem=size;fps.SelectedItem=frames.ToString();rate.SelectedItem=bandwidth.ToString();UpdateOptions();
 Restart("이 PC의 화질을 적용하며 다시 연결합니다.");
 // Restart reports its own failures in the status text, so success is judged by whether an engine
 // is running afterward.
 return engine!=null&&!engine.HasExited;
}
/// <summary>
/// args is a flat key/value list. With ["--fps","60"], Get("--fps","30") gives "60"; a missing key
/// gives the fallback, and so does a key that is the last item.
/// </summary>
string Get(string key,string fallback){int p=args.IndexOf(key);return p>=0&&p+1<args.Count?args[p+1]:fallback;}
/// <summary>
/// Replaces the value after the first occurrence of the key, or appends a new key/value pair.
/// </summary>
void Set(string key,string value){int p=args.IndexOf(key);if(p<0){args.Add(key);args.Add(value);}else args[p+1]=value;}
/// <summary>
/// Mbps becomes kbps, so 15 becomes "15000". Every shorthand resolution flag and the first
/// "--resolution" pair are removed, then exactly one is added: 480p adds --resolution 854x480, 720p
/// adds --720, and anything else adds --1080.
/// </summary>
void UpdateOptions(){ if(fastStandby&&!fastDirect)return;configurationChanged=true;Set("--fps",fps.Text);Set("--bitrate",(int.Parse(rate.Text)*1000).ToString());args.RemoveAll(x=>x=="--720"||x=="--1080"||x=="--1440"||x=="--4K");int resolutionIndex=args.IndexOf("--resolution");if(resolutionIndex>=0)args.RemoveRange(resolutionIndex,Math.Min(2,args.Count-resolutionIndex));if(resolution.Text=="480p"){args.Add("--resolution");args.Add("854x480");}else args.Add(resolution.Text=="720p"?"--720":"--1080");}
    /// <summary>
    /// Does nothing while waiting for readiness or while a pool engine is unassigned. A live
    /// prewarmed engine is not relaunched: "resume" (plus the address for pool engines) is written
    /// to reuseFile to release it. A prewarmed engine that has died is stopped before a fresh
    /// launch.
    /// </summary>
    void StartEngine() {
        if (waitingReady || (poolEngine && !poolAssigned)) return;
        if (prewarmHidden) {
            prewarmHidden=false;
            Opacity=1;ShowInTaskbar=true;Show();RaisePopup();
        }
        if (enginePrewarmed && engine!=null && !engine.HasExited) {
            enginePrewarmed = false; connectionRequestedAt=connectingSince=DateTime.UtcNow; ResetStages();
            File.WriteAllText(reuseFile, poolEngine ? "resume "+address : "resume");
            Console.WriteLine("SELTEBEX_PREWARM_RELEASED");
            return;
        }
        if (enginePrewarmed) StopEngine();
        StartEngineCore(false);
    }
    /// <summary>
    /// With prepareOnly the engine starts in an initial-wait state and is marked prewarmed,
    /// expiring after 30 s, or 86400 s for pool engines; Attach stops it once it expires. The job
    /// object is created once and reused for later engines. A missing executable or a job failure
    /// throws, and Restart turns that into a status message.
    /// </summary>
    void StartEngineCore(bool prepareOnly) {
        if (waitingReady && !prepareOnly) return;
        if (job==IntPtr.Zero) {
            // The unmanaged copy of the limits is freed in finally, whether or not the job call
            // succeeds.
            job=CreateJobObject(IntPtr.Zero,null); var info=new ExtendedLimits(); info.Basic.Flags=0x2000; int length=Marshal.SizeOf(info); IntPtr limits=Marshal.AllocHGlobal(length);
            try { Marshal.StructureToPtr(info,limits,false); if(job==IntPtr.Zero||!SetInformationJobObject(job,9,limits,(uint)length)) throw new Exception("연결 프로세스 관리 초기화 실패"); } finally { Marshal.FreeHGlobal(limits); }
        }
        // The base executable must exist even when the reusable variant is launched.
        string baseDirectory=AppDomain.CurrentDomain.BaseDirectory,executable=Path.Combine(baseDirectory,"runtime","gpu","moonlight","Moonlight.exe"); if(!File.Exists(executable)) throw new Exception("PC 영상 엔진 파일이 없습니다.");
        if (reusable) {
            executable = Path.Combine(baseDirectory, "runtime", "gpu", "moonlight-reuse", "Moonlight.exe");
            if(!File.Exists(executable)) throw new Exception("재접속 영상 엔진이 없습니다.");
        }
        // Per-connection state is reset before launch so that Attach and the exit handler start
        // from a fresh session.
        video=connectionWindow=IntPtr.Zero;showingDetails=false;engineUi.Visible=false;progress.Text="quavito PC에 연결 중…";progress.Visible=true;progress.BringToFront();reportedVideo=false;connectionRequestedAt=connectingSince=DateTime.UtcNow;
        string profileDirectory=Environment.GetEnvironmentVariable("SELTEBEX_PLAYER_PROFILE");
        // The profile directory is used only if the variable names an existing folder that
        // contains portable.dat; otherwise the base directory is used.
        if(String.IsNullOrEmpty(profileDirectory)||!Directory.Exists(profileDirectory)||!File.Exists(Path.Combine(profileDirectory,"portable.dat")))profileDirectory=baseDirectory;
        // Every argument is quoted and embedded quotes are removed: --fps 60 becomes "--fps" "60".
        var start=new ProcessStartInfo(executable,String.Join(" ",args.Select(x=>"\""+x.Replace("\"","")+"\""))){WorkingDirectory=profileDirectory,UseShellExecute=false,CreateNoWindow=true,WindowStyle=ProcessWindowStyle.Hidden};
        if (reusable) start.EnvironmentVariables["SELTEBEX_REUSE_FILE"] = reuseFile;
        start.EnvironmentVariables["SELTEBEX_LOCAL_CURSOR"]=Environment.GetEnvironmentVariable("SELTEBEX_LOCAL_CURSOR")=="0"?"0":"1";
        start.EnvironmentVariables["SELTEBEX_CURSOR_SIZE_DEFAULT"]=CursorSizeDefault.ToString();
        if(prepareOnly) { start.EnvironmentVariables["SELTEBEX_INITIAL_WAIT"]="1"; enginePrewarmed=true; prewarmExpiresAt=DateTime.UtcNow.AddSeconds(poolEngine ? 86400 : 30); }
        start.RedirectStandardError=true;
        PrepareStandby(start);
        try {
            string qosTestFile=Path.Combine(baseDirectory,"control-qos-test.txt");
            if(File.Exists(qosTestFile)&&File.ReadAllText(qosTestFile).Trim()=="qwave-off") start.EnvironmentVariables["SELTEBEX_TEST_NO_QWAVE"]="1";
        } catch {}
        // Stages reset only for real connections, not prewarm launches.
        if(!prepareOnly)ResetStages();
        engine=Process.Start(start);
        if(!prepareOnly)Stage("engine-launched");
        // The first "Received first video packet" line marks the session as having had video. For
        // reusable engines it also prints the milliseconds elapsed since the connection request.
        engine.ErrorDataReceived+=delegate(object sender,DataReceivedEventArgs arguments){EngineDiagnostic(arguments.Data);StandbyEngineLine(arguments.Data); if((arguments.Data??"").Contains("Received first video packet")&&!reportedVideo){hadVideo=true;reportedVideo=true;videoSince=DateTime.UtcNow;if(reusable)Console.WriteLine("SELTEBEX_VIDEO_MS:"+(int)(DateTime.UtcNow-connectionRequestedAt).TotalMilliseconds);}};
        // startedEngine captures this instance so the exit handler can ignore exits of engines
        // that have already been replaced.
        engine.EnableRaisingEvents=true;var startedEngine=engine;
        // Runs on the UI thread. A prewarm that exits while waiting resets readiness and shows a
        // failure. An exit with no video reported but a live video window is ignored. Otherwise
        // exit codes 10 to 12 show the authentication message, and any other code shows the
        // auto-reconnect text when allowed or the plain ended message.
        engine.Exited += delegate { try { BeginInvoke(new Action(delegate { if (engineUi == null || engineUi.IsDisposed) return; if (engine != null && !engine.HasExited) return; if (prepareOnly && waitingReady) { enginePrewarmed=false; waitingReady=false; readyCompletion=null; if(retryButton!=null)retryButton.Visible=false; state.Text=progress.Text="quavito 연결에 실패했습니다. 다시 시도해 주세요."; progress.Visible=true; progress.BringToFront(); return; } if (!reportedVideo && IsWindow(video)) return; if (startedEngine == null || engine != startedEngine) return; int exitCode = -1; try { exitCode = startedEngine.HasExited ? startedEngine.ExitCode : -1; } catch { } progress.Text = exitCode >= 10 && exitCode <= 12 ? "서버 인증이 실패해 연결을 종료했습니다.\n설정 적용을 누르면 다시 인증합니다." : ((AutoReconnectAllowed() && !memberDeferred) ? PortalLocale.T(AutoReconnectText) : "연결이 종료되었습니다.\n설정 적용을 누르면 다시 연결합니다."); progress.Visible = true; progress.BringToFront(); })); } catch { } };
        engine.BeginErrorReadLine();
        // An engine that cannot be placed in the job is killed and the launch fails.
        if(!AssignProcessToJobObject(job,engine.Handle)){StopEngine();throw new Exception("연결 프로세스 관리 실패");}
        // Keeping the delegate in a field keeps it referenced while the native hook may call it.
        // Only window-level events (objectId and childId both 0) reach BringPairingPrompt.
        windowEvent=delegate(IntPtr hook,uint type,IntPtr processWindow,int objectId,int childId,uint thread,uint time){if(objectId==0&&childId==0&&processWindow!=IntPtr.Zero&&!closing){try{BeginInvoke(new Action(delegate{BringPairingPrompt(processWindow);}));}catch{}}};
        // The hook is limited to the engine's process id.
        eventHook=SetWinEventHook(32768,32770,IntPtr.Zero,windowEvent,(uint)engine.Id,0,0);
        // The bitrate defaults to 15000 when no --bitrate argument exists; Attach runs once right
        // away to pick up early windows.
        Console.WriteLine("SELTEBEX_QUALITY:"+resolution.Text+":"+fps.Text+":"+Get("--bitrate","15000"));state.Text=progress.Text;Attach();
    }
    /// <summary>
    /// Safe to call repeatedly, and kill or dispose errors are ignored. Clearing the handles makes
    /// the next Attach search for windows again.
    /// </summary>
    void StopEngine() {
        enginePrewarmed=false;
        if(eventHook!=IntPtr.Zero){UnhookWinEvent(eventHook);eventHook=IntPtr.Zero;}
        try { if(engine!=null){ if(!engine.HasExited) engine.Kill(); engine.Dispose(); } } catch {}
        engine=null; video=connectionWindow=IntPtr.Zero;
    }
    /// <summary>
    /// The restarting flag blocks re-entry, and Attach skips its work while it is set. Refresh
    /// paints the message before the blocking stop and start. The bad and good counters used by
    /// EngineWatch are reset, and a failure is shown as "연결 실패: " plus the message.
    /// </summary>
    void Restart(string reason) { if(fastStandby&&!fastDirect)return;if(fastStandby){fastVideoAt=DateTime.MinValue;fastQualityLabel.Text=FastDirectLabel;} if(restarting||closing)return; restarting=true; try { progress.Text=reason; progress.Visible=true; progress.BringToFront(); progress.Refresh(); StopEngine(); StartEngine(); state.Text=progress.Text=reason; lastChange=DateTime.UtcNow; bad=good=0; } catch (Exception exception) { state.Text=progress.Text="연결 실패: "+exception.Message; } finally { restarting=false; } }
    /// <summary>
    /// Reconnecting only makes sense after the session has shown video and while no launch, prewarm
    /// or parking is in progress.
    /// </summary>
    bool AutoReconnectAllowed(){return hadVideo&&!closing&&!restarting&&!waitingReady&&!enginePrewarmed&&!prewarmHidden&&!parking&&!parked;}
    /// <summary>
    /// At most one attempt is pending, with DateTime.MaxValue meaning none. The delay is read from
    /// AutoReconnectDelays at the attempt count, clamped to the last entry, so repeated failures
    /// keep using the final delay.
    /// </summary>
    void ScheduleAutoReconnect(){
     if(autoReconnectAt!=DateTime.MaxValue||!AutoReconnectAllowed())return;
     int delay=AutoReconnectDelays[Math.Min(autoReconnects,AutoReconnectDelays.Length-1)];
     autoReconnectAt=DateTime.UtcNow.AddSeconds(delay);
     EngineDiagnostic("SELTEBEX_AUTO_RECONNECT_SCHEDULED attempt="+(autoReconnects+1)+" delay="+delay);
    }
    /// <summary>
    /// With nothing pending, the attempt count resets once video has been up for 30 s. A pending
    /// attempt is cancelled if reconnecting is no longer allowed or the video and engine are back.
    /// When it falls due, the pending mark is cleared before Restart so the next schedule can
    /// start.
    /// </summary>
    void AutoReconnectTick(){
     if(autoReconnectAt==DateTime.MaxValue){
      if(autoReconnects>0&&reportedVideo&&video!=IntPtr.Zero&&IsWindow(video)&&(DateTime.UtcNow-videoSince).TotalSeconds>=30)autoReconnects=0;
      return;
     }
     if(!AutoReconnectAllowed()||(video!=IntPtr.Zero&&IsWindow(video)&&engine!=null&&!engine.HasExited)){autoReconnectAt=DateTime.MaxValue;return;}
     if(DateTime.UtcNow<autoReconnectAt)return;
     autoReconnectAt=DateTime.MaxValue;autoReconnects++;
     EngineDiagnostic("SELTEBEX_AUTO_RECONNECT attempt="+autoReconnects);
     Restart(PortalLocale.T(AutoReconnectText));
    }
    /// <summary>
    /// Adopts only windows owned by the engine process. Qt windows with those class suffixes are
    /// the details window: they are retitled, restyled and reparented into engineUi once, except
    /// for reusable engines. An SDL window with a non-empty title, when video is allowed, becomes
    /// the video window inside screen. It takes the foreground only when no hidden or fast-mode
    /// condition holds it back; hidden standby slows the timer instead.
    /// </summary>
    void ContainWindow(IntPtr h,bool allowVideo) {
        if(parking||parked)return;
        if(engine==null||!IsWindow(h))return;uint process;GetWindowThreadProcessId(h,out process);if((int)process!=engine.Id)return;
        var className=new System.Text.StringBuilder(256);GetClassName(h,className,256);var classText=className.ToString();
        if(classText.StartsWith("Qt")&&(classText.EndsWith("QWindowIcon")||classText.EndsWith("QWindowToolSaveBits"))){
         if(reusable)return;
         SetWindowText(h,"quavito 연결 상세");
         if(connectionWindow==h)return;
         // The window is hidden while it is restyled, reparented and fitted, then shown, so it
         // appears already in place.
         connectionWindow=h;ShowWindow(h,0);SetWindowLong(h,-16,GetWindowLong(h,-16)&0x7F3BFFFF|0x40000000);SetParent(h,engineUi.Handle);SetWindowText(h,"quavito 연결 상세");Fit();ShowWindow(h,4);
        }
        else if(allowVideo&&classText.StartsWith("SDL")&&video!=h) {var title=new System.Text.StringBuilder(512);GetWindowText(h,title,512);if(title.Length==0)return;video=h;ShowWindow(h,0);SetWindowLong(h,-16,GetWindowLong(h,-16)&0x7F3BFFFF|0x40000000);SetParent(h,screen.Handle);SetWindowText(h,"quavito · "+address);Fit();ShowWindow(h,5);progress.Visible=memberWaitingVisible;if(memberWaitingVisible)progress.BringToFront();engineUi.Visible=false;showingDetails=false;EngineDiagnostic("SELTEBEX_RENDER_WINDOW width="+screen.ClientSize.Width+" height="+screen.ClientSize.Height);if(reusable)Console.WriteLine("SELTEBEX_WINDOW_READY");if(standbyHidden)windowTimer.Interval=1000;else if((!fastStandby||fastOpened)&&(!fastChild||fastRevealed))SetForegroundWindow(Handle);state.Text="PC 연결 · "+fps.Text+" FPS · "+resolution.Text;BeginInvoke(new Action(FocusVideo));}
 }
    /// <summary>
    /// Hook events only embed detail windows, never video. Once the "engine-unpaired" stage was
    /// sent, connectingSince becomes MinValue so the 20 s check in Attach fires at once and shows
    /// the details. stagesSent is read under diagnosticLock.
    /// </summary>
    void BringPairingPrompt(IntPtr window){ContainWindow(window,false);lock(diagnosticLock){if(stagesSent.Contains("engine-unpaired"))connectingSince=DateTime.MinValue;}}
    /// <summary>
    /// A hidden standby whose engine ended closes outright instead of showing a message.
    /// </summary>
    void ShowEngineEnded(){if(standbyHidden){hardClose=true;Close();return;}video=IntPtr.Zero;engineUi.Visible=false;progress.Visible=true;progress.BringToFront();state.Text=progress.Text=AutoReconnectAllowed()?PortalLocale.T(AutoReconnectText):"연결이 종료되었습니다.\n설정 적용을 누르면 다시 연결합니다.";}
/// <summary>
/// One pass of supervision. A prewarmed engine that is waiting is only checked for expiry. While
/// parking, reuseFile+".idle" marks the engine parked and starts the idle exit timer; if it has not
/// appeared after 5 s, the window closes. An exited engine shows the end message and schedules a
/// reconnect. A lost video window resets connection timing. After 20 s without video, a message
/// appears and the details window is revealed once. Exceptions go to the status text.
/// </summary>
void Attach() { if (enginePrewarmed && waitingReady) { if (DateTime.UtcNow >= prewarmExpiresAt) StopEngine(); return; } if (engine==null||closing||restarting)return;
 try{ if(parking) { if(File.Exists(reuseFile + ".idle")) { parking=false; parked=true; video=IntPtr.Zero; engineUi.Visible=false; idleExitTimer.Start(); Console.WriteLine("SELTEBEX_IDLE"); } else if((DateTime.UtcNow-parkSince).TotalSeconds>5) { hardClose=true; Close(); } return; } if(parked)return; if(engine.HasExited){ShowEngineEnded();ScheduleAutoReconnect();return;} if(!standbyHidden||video==IntPtr.Zero||!IsWindow(video))EnumWindows(delegate(IntPtr h,IntPtr p){ContainWindow(h,true);return true;},IntPtr.Zero); if(video!=IntPtr.Zero&&!IsWindow(video)){video=IntPtr.Zero;progress.Visible=true;progress.BringToFront();reportedVideo=false;connectionRequestedAt=connectingSince=DateTime.UtcNow;progress.Text="연결을 확인하고 있습니다…";ScheduleAutoReconnect();} if(video==IntPtr.Zero&&(DateTime.UtcNow-connectingSince).TotalSeconds>20){if(hadVideo)ScheduleAutoReconnect();state.Text=progress.Text=hadVideo?PortalLocale.T(AutoReconnectAllowed()?AutoReconnectText:"서버 연결이 끊겨 원격 접속을 종료합니다."):"GPU 연결 확인이 필요합니다.\n연결 상세의 오류 또는 PIN 승인 요청을 확인하세요.";if(connectionWindow!=IntPtr.Zero&&!showingDetails){showingDetails=true;ShowWindow(connectionWindow,4);engineUi.Visible=true;engineUi.BringToFront();Fit();}}} catch (Exception exception) { state.Text=exception.Message; } }
}
