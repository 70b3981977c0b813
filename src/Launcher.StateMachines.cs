/*
 * Runs the Launcher's multi-step asynchronous jobs as hand-written state machines. Each one keeps
 * its progress in State: -1 while running, 0 or 1 while suspended at a numbered await, and -2 once
 * its builder holds a result or exception. Each stores the pending awaiter in a field, so MoveNext
 * can resume where it stopped. The jobs are: applying game settings and waiting for a fresh resume
 * state before relaunching, listing controllers through a child process, repainting after a
 * controller refresh, posting form data to RetroAchievements, logging in, and loading achievement
 * rows. They share state only through Owner's fields and the static raUser and raToken. Small
 * helper classes pass a game or memory-card number through to Owner for the TV menus, and the
 * native structs fix the memory layouts used for interop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

internal sealed partial class Launcher : Form
{
    /// <summary>
    /// Function-pointer shape for a native stdcall entry that takes a factory pointer and a
    /// zero-based index and returns the adapter pointer through the out parameter; the int result
    /// is passed back to the caller unchanged.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int EnumAdapter(IntPtr factory, uint index, out IntPtr adapter);

    /// <summary>
    /// Function-pointer shape for a native stdcall entry that fills memory at description for the
    /// given adapter; the caller must allocate that buffer with the size the native side expects.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int ReadAdapterDescription(IntPtr adapter, IntPtr description);

    /// <summary>
    /// Sequential Unicode layout, so field order and the fixed string sizes define the native
    /// record; reordering or resizing any field shifts every later offset.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct JoystickCaps
    {
        public ushort Mid; public ushort Pid;
        /// <summary>
        /// ByValTStr copies into a fixed inline buffer of SizeConst characters, so a longer value
        /// is cut short on the native side.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Name;
        /// <summary>
        /// Nineteen 32-bit fields in one declaration; their order here is their order in memory.
        /// </summary>
        public uint XMin, XMax, YMin, YMax, ZMin, ZMax, NumButtons, PeriodMin, PeriodMax, RMin, RMax, UMin, UMax, VMin, VMax, Caps, MaxAxes, NumAxes, MaxButtons;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string RegKey;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string OemVxd;
    }

    /// <summary>
    /// Thirteen consecutive 32-bit fields; C# structs default to sequential layout, so this order
    /// is the native order.
    /// </summary>
    private struct JoystickState
    { public uint Size, Flags, X, Y, Z, R, U, V, Buttons, ButtonNumber, Pov, Reserved1, Reserved2; }

    /// <summary>
    /// Edges rather than a size: width is Right minus Left, so Left 100 and Right 740 give 640.
    /// </summary>
    private struct NativeRect
    { public int Left, Top, Right, Bottom; }

    /// <summary>
    /// Mixed field widths (32-, 16-, 8- and 16-bit) packed in this order; changing a type changes
    /// every later offset.
    /// </summary>
    private struct NavigationPadState
    {
        public uint Packet;
        public ushort Buttons;
        /// <summary>
        /// Each trigger is one byte, so its range is 0 to 255.
        /// </summary>
        public byte LeftTrigger, RightTrigger;
        /// <summary>
        /// Signed 16-bit stick axes range from -32768 to 32767.
        /// </summary>
        public short LeftX, LeftY, RightX, RightY;
    }

    private partial struct GameSettingsApplier : IAsyncStateMachine
    {
        /// <summary>
        /// Three entry paths: State 1 resumes after the final 200 ms pause, State 0 resumes inside
        /// the polling loop, and any other value is the first call, which runs BeginApplying.
        /// </summary>
        void IAsyncStateMachine.MoveNext()
        {
            try
            {
                // Only the first call can clear this flag (through BeginApplying); both resume
                // paths were reached only because relaunching was already chosen.
                bool relaunch = true;
                TaskAwaiter awaiter;
                // Back from the 200 ms pause: only the relaunch at the end remains.
                if (State == 1)
                {
                    awaiter = TakeAwaiter();
                    awaiter.GetResult();
                }
                else
                {
                    if (State == 0)
                    {
                        awaiter = TakeAwaiter();
                        awaiter.GetResult();
                        // Counts the 100 ms tick that just ended and checks whether the newest
                        // resume state is now later than the time captured before the commands
                        // were sent.
                        FreshStateSeen = Owner.NewestResumeState() > BaselineTime;
                        Attempts++;
                    }
                    else
                    {
                        // First call; false means nothing needs restarting, and the method falls
                        // through to SetResult without touching the game.
                        relaunch = BeginApplying();
                    }
                    if (relaunch)
                    {
                        // Attempts and FreshStateSeen are fields, so the loop continues across
                        // suspensions; 60 ticks of 100 ms give about six seconds before it stops
                        // waiting.
                        while (Attempts < 60 && !FreshStateSeen)
                        {
                            awaiter = Task.Delay(100).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                // Suspend at point 0. Saving the awaiter and passing ref this lets
                                // the builder box this struct and call MoveNext again when the
                                // delay ends.
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                            awaiter.GetResult();
                            FreshStateSeen = Owner.NewestResumeState() > BaselineTime;
                            Attempts++;
                        }
                        // A fresh state was seen, so wait another 200 ms before closing the game;
                        // after a timeout the game is closed at once.
                        if (FreshStateSeen)
                        {
                            awaiter = Task.Delay(200).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 1;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                            awaiter.GetResult();
                        }
                    }
                }
                if (relaunch)
                {
                    // The flags are set before CloseGame so they are already in place when the
                    // close runs. relaunchFromState records whether polling saw a new state (true)
                    // or ran out of attempts (false).
                    Owner.relaunchAfterGame = true;
                    Owner.relaunchFromState = FreshStateSeen;
                    Owner.relaunchFullscreen = Owner.fullscreen;
                    Owner.CloseGame();
                }
            }
            catch (Exception exception)
            {
                // Marks the machine finished before faulting the task, so it is never resumed
                // again.
                State = -2;
                Builder.SetException(exception);
                return;
            }
            State = -2;
            Builder.SetResult();
        }

        /// <summary>
        /// Moves the saved awaiter out, clears the field, and marks the machine running again; both
        /// resume paths call it before GetResult.
        /// </summary>
        private TaskAwaiter TakeAwaiter()
        {
            TaskAwaiter awaiter = Awaiter;
            Awaiter = default(TaskAwaiter);
            State = -1;
            return awaiter;
        }

        /// <summary>
        /// Closes the game settings page and decides whether the running game must be restarted. It
        /// returns true only when a game window exists and the session signature differs from the
        /// one recorded when the page opened.
        /// </summary>
        private bool BeginApplying()
        {
            // If the settings page is not open there is nothing to apply, and preferences are not
            // saved.
            if (!Owner.gameSettingsOpen)
            {
                return false;
            }
            // Hides the page and saves both preference sets even when no game is running, so
            // changes survive without a restart.
            Owner.gameSettingsOpen = false;
            Owner.currentPage = 0;
            Owner.tv.Visible = false;
            Owner.dashboard.Hide();
            Owner.SavePreferences();
            Owner.SaveTvPreferences();
            if (Owner.activeWindow == IntPtr.Zero)
            {
                return false;
            }
            // No setting that affects the session changed: commands 18 and 20 go to the game, it
            // gets focus back, and there is no relaunch.
            if (Owner.SessionSignature() == Owner.gameSettingsBefore)
            {
                Owner.SendGameCommand(18, 0);
                Owner.SendGameCommand(20, 0);
                Owner.FocusGame();
                return false;
            }
            // Shown on top while the game writes its state and until it closes.
            Owner.gameNotice.Text = Launcher.Translate("Aplicando as configurações…");
            Owner.gameNotice.Show();
            Owner.gameNotice.BringToFront();
            // Captured before the commands are sent, so any state written in response compares
            // later than this baseline.
            BaselineTime = Owner.NewestResumeState();
            Owner.SendGameCommand(18, 0);
            Owner.SendGameCommand(19, 0);
            // Resets the polling counters; the field struct may carry values from an earlier run.
            FreshStateSeen = false;
            Attempts = 0;
            return true;
        }

        /// <summary>
        /// Forwards to the builder, which uses the boxed copy of this struct for later resumptions.
        /// </summary>
        [DebuggerHidden]
        void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
        {
            Builder.SetStateMachine(stateMachine);
        }
    }

        [StructLayout(LayoutKind.Auto)]
        private struct DeviceListLoader : IAsyncStateMachine
        {
            /// <summary>
            /// Any value other than 0 means a first call; 0 means the process task is awaited.
            /// </summary>
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public Launcher Owner;

            /// <summary>
            /// Lines from the controller listing, kept here as well as in Owner.deviceNames.
            /// </summary>
            public string[] Devices;

            private TaskAwaiter<string[]> Awaiter;

            /// <summary>
            /// Only the first call sets the progress text. Later steps run where the awaiter
            /// resumes, normally the captured UI context, which lets them set control text.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    int state = State;
                    if (state != 0)
                    {
                        Owner.devices.Text = Translate("Procurando controles…");
                    }
                    try
                    {
                        TaskAwaiter<string[]> awaiter;
                        if (state != 0)
                        {
                            // The child process runs on the thread pool so the form stays
                            // responsive while it waits for exit.
                            awaiter = Task.Run(() =>
                            {
                                var si = new ProcessStartInfo(UnifiedRuntime, "--list-controllers")
                                {
                                    UseShellExecute = false,
                                    CreateNoWindow = true,
                                    RedirectStandardOutput = true,
                                    RedirectStandardError = true
                                };
                                // The data folder is created first because it serves as the
                                // process's working directory.
                                Directory.CreateDirectory(DataFolder);
                                si.WorkingDirectory = DataFolder;
                                si.StandardOutputEncoding = Encoding.UTF8;
                                using (Process p = Process.Start(si))
                                {
                                    // Stderr is read asynchronously while stdout is read to the
                                    // end. Draining both pipes together keeps the child from
                                    // blocking on a full pipe.
                                    Task<string> error = p.StandardError.ReadToEndAsync();
                                    string text = p.StandardOutput.ReadToEnd();
                                    p.WaitForExit();
                                    // A nonzero exit throws with the trimmed stderr text. The
                                    // inner catch below turns that into the "could not query"
                                    // message, so this machine's task still completes normally.
                                    if (p.ExitCode != 0)
                                        throw new IOException("Falha na consulta ao SDL. " + error.GetAwaiter().GetResult().Trim());
                                    // Splitting on both CR and LF and dropping empty entries turns
                                    // CRLF output into one entry per line; an empty output gives
                                    // an empty array.
                                    return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                }
                            }).GetAwaiter();
                            if (!awaiter.IsCompleted)
                            {
                                State = 0;
                                Awaiter = awaiter;
                                Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                return;
                            }
                        }
                        else
                        {
                            awaiter = Awaiter;
                            Awaiter = default(TaskAwaiter<string[]>);
                            State = -1;
                        }
                        // GetResult rethrows any exception from the process task here, where the
                        // inner catch handles it.
                        Devices = awaiter.GetResult();
                        Owner.deviceNames = Devices;
                        // deviceNames is set before DescribeDevices, so the description reads the
                        // new list.
                        Owner.DescribeDevices();
                    }
                    catch (Exception)
                    {
                        // Covers process start failures, nonzero exits and errors in
                        // DescribeDevices; all of them leave only this status text.
                        Owner.devices.Text = Translate("Não foi possível consultar os controles agora.");
                    }
                }
                catch (Exception exception)
                {
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }
                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Binds one game number to Owner so the TV menu can read and change that game's bezel
        /// without passing the number along.
        /// </summary>
        private sealed class BezelPicker
        {
            public Launcher Owner;

            public int game;

            public string CurrentBezelName()
            {
                return TvBezelName(Owner.TvBezelKey(game));
            }

            public IEnumerable<string> BezelChoiceNames()
            {
                // Maps every bezel key offered for the game to its display name, keeping Owner's
                // order.
                return Enumerable.Select<string, string>(Owner.TvBezelChoices(game), TvBezelName);
            }

            public void StepBezel(int step)
            {
                // Steps by the given amount and passes false as the last argument;
                // StepBezelForward steps by exactly 1 with true.
                Owner.TvStepBezel(game, step, false);
            }

            public void StepBezelForward()
            {
                Owner.TvStepBezel(game, 1, true);
            }
        }

        /// <summary>
        /// Menu row for one memory card file. It reaches Owner through Picker, and the chosen
        /// action index is kept per card in Owner.tvMemoryAction.
        /// </summary>
        private sealed class MemoryCardMenu
        {
            public BezelPicker Picker;

            /// <summary>
            /// One-based: both uses subtract 1 to index tvMemoryAction.
            /// </summary>
            public int card;

            public string path;

            /// <summary>
            /// Position matters: RunSelectedAction treats index 0 as export, 1 as import and 2 as
            /// format.
            /// </summary>
            public string[] actions;

            /// <summary>
            /// Supplies the current action index each time it is read, so the callers follow
            /// changes made by StepAction.
            /// </summary>
            public Func<int> selected;

            public int MemoryActionIndex()
            {
                // When the card file is missing this returns 1, the import action, because that is
                // the only action with something to work on.
                return File.Exists(path) ? Picker.Owner.tvMemoryAction[card - 1] : 1;
            }

            public string Description()
            {
                return Picker.Owner.DescribeMemoryCard(path) + " · " + Translate("Compartilhado entre GT1 e GT2. Use ← → para escolher a ação.");
            }

            public string SelectedAction()
            {
                return actions[selected()];
            }

            public IEnumerable<string> ActionNames()
            {
                return actions;
            }

            public void StepAction(int step)
            {
                // The selection is fixed while the card file is missing. Otherwise it wraps: with
                // 3 actions, index 0 and step -1 give (0 - 1 + 3) % 3 = 2.
                if (File.Exists(path))
                {
                    Picker.Owner.tvMemoryAction[card - 1] = (selected() + step + actions.Length) % actions.Length;
                }
            }

            public void RunSelectedAction()
            {
                // Indexes outside 0 to 2 run no action, but the menu is still rebuilt.
                switch (selected())
                {
                    case 0: Picker.Owner.ExportMemoryCard(card); break;
                    case 1: Picker.Owner.ImportMemoryCard(card); break;
                    case 2: Picker.Owner.FormatMemoryCard(card); break;
                }
                // Rebuilds so the row shows the card's state after the action.
                Picker.Owner.tv.Rebuild(false);
            }
        }

        private sealed class SaveStateInfo
        {
            public BezelPicker Picker;

            public string state;

            public string SaveTimestamp()
            {
                // Local last-write time shown as day/month hour:minute; an empty string means no
                // state file exists.
                return File.Exists(state) ? File.GetLastWriteTime(state).ToString("dd/MM HH:mm") : "";
            }
        }

        /// <summary>
        /// Fire-and-forget job: awaits Owner.ListDevices, then repaints the TV view so it shows the
        /// new controller names.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct ControllerRefresher : IAsyncStateMachine
        {
            public int State;

            public AsyncVoidMethodBuilder Builder;

            public Launcher Owner;

            private TaskAwaiter Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    TaskAwaiter awaiter;
                    if (State != 0)
                    {
                        // If ListDevices has already finished, the code skips suspending and goes
                        // straight to the repaint.
                        awaiter = Owner.ListDevices().GetAwaiter();
                        if (!awaiter.IsCompleted)
                        {
                            State = 0;
                            Awaiter = awaiter;
                            Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                            return;
                        }
                    }
                    else
                    {
                        awaiter = Awaiter;
                        Awaiter = default(TaskAwaiter);
                        State = -1;
                    }
                    awaiter.GetResult();
                    // Invalidate only queues a repaint; drawing happens on the next paint message.
                    Owner.tv.Invalidate();
                }
                catch (Exception exception)
                {
                    State = -2;
                    // Through the void builder, the failure is raised on the captured context
                    // rather than stored in a task.
                    Builder.SetException(exception);
                    return;
                }
                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct RaHttpCaller : IAsyncStateMachine
        {
            // GTRECOMP_RA_SERVER, when set, holds the whole dorequest.php address to call instead.
            private static readonly string Server = Environment.GetEnvironmentVariable("GTRECOMP_RA_SERVER") ?? "https://retroachievements.org/dorequest.php";

            public int State;

            public AsyncTaskMethodBuilder<Dictionary<string, object>> Builder;

            /// <summary>
            /// Flat key/value pairs such as "r", "login2", "u", name. The count must be even, and
            /// keys must be distinct because Dictionary.Add throws on a duplicate.
            /// </summary>
            public string[] fields;

            public Dictionary<string, string> FormData;

            public HttpRequestMessage RequestMessage;

            public HttpResponseMessage Response;

            public Dictionary<string, object> Result;

            public JavaScriptSerializer Serializer;

            private TaskAwaiter<HttpResponseMessage> ResponseAwaiter;

            /// <summary>
            /// Holds the serializer across the body await, because locals do not survive a
            /// suspension.
            /// </summary>
            private object PendingSerializer;

            private TaskAwaiter<string> BodyAwaiter;

            /// <summary>
            /// State 0 waits for the response headers and State 1 waits for the body. The form data
            /// and request are built only on the first call, before either await.
            /// </summary>
            void IAsyncStateMachine.MoveNext()
            {
                // Cleared before each suspension so the finally blocks leave the request and
                // response alive for the resumed call; they are disposed only on the pass that
                // completes or throws.
                bool dispose = true;
                Dictionary<string, object> reply;
                try
                {
                    if (State != 0 && State != 1)
                    {
                        FormData = new Dictionary<string, string>();
                        for (int i = 0; i < fields.Length; i += 2)
                        {
                            FormData.Add(fields[i], fields[i + 1]);
                        }
                        RequestMessage = new HttpRequestMessage(HttpMethod.Post, Server);
                    }
                    try
                    {
                        if (State != 1)
                        {
                            TaskAwaiter<HttpResponseMessage> awaiter;
                            if (State == 0)
                            {
                                awaiter = ResponseAwaiter;
                                ResponseAwaiter = default(TaskAwaiter<HttpResponseMessage>);
                                State = -1;
                            }
                            else
                            {
                                // Sets the user agent and form-encoded body; this is reached only
                                // on the first call, so they are never added twice.
                                RequestMessage.Headers.UserAgent.ParseAdd("GTRecomp/1.0");
                                RequestMessage.Content = new FormUrlEncodedContent(FormData);
                                awaiter = raHttp.SendAsync(RequestMessage).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    State = 0;
                                    ResponseAwaiter = awaiter;
                                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    dispose = false;
                                    return;
                                }
                            }
                            Response = awaiter.GetResult();
                        }
                        try
                        {
                            TaskAwaiter<string> bodyAwaiter;
                            JavaScriptSerializer serializer;
                            if (State != 1)
                            {
                                Serializer = new JavaScriptSerializer();
                                // Limits the reply size the serializer accepts to RaReplyLimit; a
                                // larger body throws during Deserialize.
                                Serializer.MaxJsonLength = RaReplyLimit;
                                serializer = Serializer;
                                bodyAwaiter = Response.Content.ReadAsStringAsync().GetAwaiter();
                                if (!bodyAwaiter.IsCompleted)
                                {
                                    PendingSerializer = serializer;
                                    State = 1;
                                    BodyAwaiter = bodyAwaiter;
                                    Builder.AwaitUnsafeOnCompleted(ref bodyAwaiter, ref this);
                                    dispose = false;
                                    return;
                                }
                            }
                            else
                            {
                                serializer = (JavaScriptSerializer)PendingSerializer;
                                PendingSerializer = null;
                                bodyAwaiter = BodyAwaiter;
                                BodyAwaiter = default(TaskAwaiter<string>);
                                State = -1;
                            }
                            // The body is parsed before the status check, so a body that is not
                            // JSON throws here instead of giving the "service unavailable" error.
                            Result = serializer.Deserialize<Dictionary<string, object>>(bodyAwaiter.GetResult());
                            // Success needs an HTTP success status and a "Success" entry equal to
                            // boolean true; a string "true" does not count.
                            if (!Response.IsSuccessStatusCode || Result == null || !Result.ContainsKey("Success") || !Equals(Result["Success"], true))
                            {
                                // The server's Error text is used when present.
                                // InvalidOperationException is the type the login flow reports as
                                // a rejected login.
                                throw new InvalidOperationException((Result != null && Result.ContainsKey("Error")) ? Convert.ToString(Result["Error"]) : "Serviço indisponível.");
                            }
                            reply = Result;
                        }
                        finally
                        {
                            // Disposed only on the final pass; when dispose is false a later
                            // MoveNext still needs the response.
                            if (dispose && Response != null)
                            {
                                Response.Dispose();
                            }
                        }
                    }
                    finally
                    {
                        if (dispose && RequestMessage != null)
                        {
                            RequestMessage.Dispose();
                        }
                    }
                }
                catch (Exception exception)
                {
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }
                State = -2;
                // reply is set only after validation, so every completed task carries a reply
                // whose Success is true.
                Builder.SetResult(reply);
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        [StructLayout(LayoutKind.Auto)]
        private struct ConnectAchievementsState : IAsyncStateMachine
        {
            public int State;

            public AsyncTaskMethodBuilder Builder;

            public Launcher Owner;

            public string user;

            public string password;

            public Control editor;

            /// <summary>
            /// Takes the message and a flag that is true for an error, false for progress.
            /// </summary>
            public Action<string, bool> report;

            /// <summary>
            /// Called with true when the request starts and with false only after a failure; on
            /// success the login view is closed instead.
            /// </summary>
            public Action<bool> busy;

            public int game;

            public Dictionary<string, object> Result;

            public string UserName;

            public string Token;

            private TaskAwaiter<Dictionary<string, object>> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    int state = State;
                    // Blank credentials are rejected on the first call without any network request
                    // and without touching busy; null credentials would fault the task instead.
                    if (state != 0 && (user.Length == 0 || password.Length == 0))
                    {
                        report(Translate("Preencha o usuário e a senha."), true);
                    }
                    else
                    {
                        if (state != 0)
                        {
                            busy(true);
                            report(Translate("Conectando ao RetroAchievements…"), false);
                        }
                        try
                        {
                            TaskAwaiter<Dictionary<string, object>> awaiter;
                            if (state != 0)
                            {
                                // Sends the login as flat key/value pairs; a reply that is not
                                // Success arrives here as an InvalidOperationException.
                                awaiter = RaRequest(new[] { "r", "login2", "u", user, "p", password }).GetAwaiter();
                                if (!awaiter.IsCompleted)
                                {
                                    State = 0;
                                    Awaiter = awaiter;
                                    Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                    return;
                                }
                            }
                            else
                            {
                                awaiter = Awaiter;
                                Awaiter = default(TaskAwaiter<Dictionary<string, object>>);
                                State = -1;
                            }
                            Result = awaiter.GetResult();
                            // If the login editor was disposed while waiting, the result is
                            // dropped and nothing is saved.
                            if (!editor.IsDisposed)
                            {
                                // A missing key throws KeyNotFoundException, which is reported as
                                // a connection failure; an empty value throws
                                // InvalidDataException, which gets the same message.
                                UserName = (string)Result["User"];
                                Token = (string)Result["Token"];
                                if (String.IsNullOrEmpty(UserName) || String.IsNullOrEmpty(Token))
                                {
                                    throw new InvalidDataException();
                                }
                                Directory.CreateDirectory(DataFolder);
                                // Stores "user\ntoken" encrypted with DPAPI for the current
                                // Windows user, so only that user can decrypt the file.
                                WriteAtomic(RaAccount, ProtectedData.Protect(Encoding.UTF8.GetBytes(UserName + "\n" + Token), null, DataProtectionScope.CurrentUser), true);
                                File.Delete(RaSignOutMarker);
                                // The in-memory session changes only after the file is written, so
                                // a save failure leaves the old session in place.
                                raUser = UserName;
                                raToken = Token;
                                Owner.tv.CloseLogin();
                                Owner.tv.Rebuild(true);
                                // Loads the achievement list at once using the new token.
                                Owner.FetchAchievements(game);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!editor.IsDisposed)
                            {
                                // Picks the message by exception type: InvalidOperationException
                                // means rejected credentials; IO, access and cryptography errors
                                // mean the session could not be saved; anything else is treated as
                                // a connection failure.
                                report(Translate(((ex is InvalidOperationException) ? "Login recusado. Confira o usuário e a senha." : ((ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException) ? "Falha ao salvar a sessão neste computador." : "Falha na conexão. Verifique a internet e tente de novo."))), true);
                                busy(false);
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }
                State = -2;
                Builder.SetResult();
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }

        /// <summary>
        /// Fire-and-forget loader for one game's achievements. It requests the set list and the
        /// user's unlocks together and stores the built rows in Owner.raLists and Owner.raStatus.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct AchievementLoader : IAsyncStateMachine
        {
            public int State;

            public AsyncVoidMethodBuilder Builder;

            public Launcher Owner;

            public int game;

            /// <summary>
            /// Copy of Owner.raGeneration at start; results are applied only if it still matches
            /// when they arrive, so a load overtaken by a newer generation is dropped.
            /// </summary>
            public int Generation;

            public string SetId;

            public Task<Dictionary<string, object>> SetsTask;

            public Task<Dictionary<string, object>> UnlocksTask;

            public HashSet<int> UnlockedIds;

            public List<TvRow> Rows;

            public int UnlockedCount;

            private TaskAwaiter<Dictionary<string, object>[]> Awaiter;

            void IAsyncStateMachine.MoveNext()
            {
                try
                {
                    // State 0 resumes after the requests. Otherwise BeginLoading decides whether a
                    // load starts at all.
                    if (State == 0 || BeginLoading())
                    {
                        // Cleared just before suspending, so the finally block does not release
                        // the pending mark while the requests are still in flight.
                        bool running = true;
                        try
                        {
                            try
                            {
                                TaskAwaiter<Dictionary<string, object>[]> awaiter;
                                if (State != 0)
                                {
                                    SetsTask = RaRequest(new[] { "r", "achievementsets", "u", raUser, "t", raToken, "g", SetId, "v", "2" });
                                    UnlocksTask = RaRequest(new[] { "r", "unlocks", "u", raUser, "t", raToken, "g", SetId, "h", "0" });
                                    // Both requests run at the same time; WhenAll faults if either
                                    // one fails, which leads to the failure status.
                                    awaiter = Task.WhenAll(SetsTask, UnlocksTask).GetAwaiter();
                                    if (!awaiter.IsCompleted)
                                    {
                                        State = 0;
                                        Awaiter = awaiter;
                                        Builder.AwaitUnsafeOnCompleted(ref awaiter, ref this);
                                        running = false;
                                        return;
                                    }
                                }
                                else
                                {
                                    awaiter = Awaiter;
                                    Awaiter = default(TaskAwaiter<Dictionary<string, object>[]>);
                                    State = -1;
                                }
                                awaiter.GetResult();
                                // Results are also dropped if the form was disposed while waiting.
                                if (Generation == Owner.raGeneration && !Owner.IsDisposed)
                                {
                                    ReadAchievements();
                                }
                            }
                            catch (Exception)
                            {
                                // Malformed replies that throw inside ReadAchievements end here as
                                // well and give the same failure status.
                                if (Generation == Owner.raGeneration)
                                {
                                    Owner.raStatus[game] = Translate("Falha na consulta · tente atualizar");
                                }
                            }
                        }
                        finally
                        {
                            // Only a finished load of the current generation clears the pending
                            // mark and rebuilds the visible view.
                            if (running && Generation == Owner.raGeneration)
                            {
                                Owner.raPending.Remove(game);
                                if (!Owner.IsDisposed && Owner.tv.Visible)
                                {
                                    Owner.tv.Rebuild(false);
                                }
                            }
                        }
                    }
                }
                catch (Exception exception)
                {
                    State = -2;
                    Builder.SetException(exception);
                    return;
                }
                State = -2;
                Builder.SetResult();
            }

            /// <summary>
            /// Returns false without a session token, or when raPending already holds this game, so
            /// only one load per game runs at a time.
            /// </summary>
            private bool BeginLoading()
            {
                if (raToken == null || !Owner.raPending.Add(game))
                {
                    return false;
                }
                Owner.LoadAchievementArt();
                Generation = Owner.raGeneration;
                // Game 1 uses one set id; every other game number uses the other.
                SetId = game == 1 ? "11320" : "11278";
                Owner.raStatus[game] = Translate("Atualizando…");
                return true;
            }

            private void ReadAchievements()
            {
                // Converts each unlocked id with Convert.ToInt32, because the parsed JSON numbers
                // are boxed objects.
                UnlockedIds = new HashSet<int>(Enumerable.Select<object, int>(Enumerable.Cast<object>((IEnumerable)UnlocksTask.Result["UserUnlocks"]), Convert.ToInt32));
                Rows = new List<TvRow>();
                UnlockedCount = 0;
                foreach (Dictionary<string, object> set in (IEnumerable)SetsTask.Result["Sets"])
                {
                    // Only sets whose Type is "core" are listed.
                    if (!Equals(set["Type"], "core"))
                    {
                        continue;
                    }
                    foreach (Dictionary<string, object> achievement in (IEnumerable)set["Achievements"])
                    {
                        // Keeps only achievements whose Flags value is exactly 3, and skips the
                        // single id 101000001.
                        if (Convert.ToInt32(achievement["Flags"]) != 3)
                        {
                            continue;
                        }
                        int id = Convert.ToInt32(achievement["ID"]);
                        if (id == 101000001)
                        {
                            continue;
                        }
                        bool unlocked = UnlockedIds.Contains(id);
                        if (unlocked)
                        {
                            UnlockedCount++;
                        }
                        string description = Convert.ToString(achievement["Description"]);
                        string title = Convert.ToString(achievement["Title"]);
                        // The server title is recorded before any translation replaces it.
                        Owner.raTitles[id] = title;
                        string[] translated;
                        // When uiLanguage is 0 and a translation exists for this id, entries 5 and
                        // 6 of its array replace the title and description.
                        if (uiLanguage == 0 && Owner.raPortuguese.TryGetValue(id, out translated))
                        {
                            title = translated[5];
                            description = translated[6];
                        }
                        string detail = Translate(unlocked ? "Obtida" : "Bloqueada") + " · " + achievement["Points"] + " pts";
                        TvRow row = TvAction(title, detail, null, description, null);
                        object badge;
                        if (achievement.TryGetValue("BadgeName", out badge))
                        {
                            // Locked achievements get the "_lock" suffix on their badge key, so a
                            // different image is looked up.
                            row.BadgeKey = Convert.ToString(badge) + (unlocked ? "" : "_lock");
                        }
                        Rows.Add(row);
                    }
                }
                // Replaces the game's whole list. The status counts only the kept rows: 12
                // unlocked out of 40 rows gives "12 de 40", with "de" passed through Translate.
                Owner.raLists[game] = Rows;
                Owner.raStatus[game] = UnlockedCount + " " + Translate("de") + " " + Rows.Count;
            }

            [DebuggerHidden]
            void IAsyncStateMachine.SetStateMachine(IAsyncStateMachine stateMachine)
            {
                Builder.SetStateMachine(stateMachine);
            }
        }
    }

/// <summary>
/// A static field, so one map is shared process-wide; it stays null until something assigns it.
/// </summary>
internal class SettingsIndex
{
    internal static Dictionary<string, int> Indexes;
}
