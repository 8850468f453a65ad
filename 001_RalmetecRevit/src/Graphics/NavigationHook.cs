using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Ralmetec.Revit.Graphics;

/// <summary>
/// Reads the mouse and keyboard on an input thread of their own.
///
/// Revit paints only at its idling hand-off, so input read on the form's
/// thread waits in line behind every frame Revit owes the viewer. Low-level
/// hooks see what the viewer did before Revit's thread hears of it.
///
/// The hooks watch only while hovering is on and only over Revit's own
/// canvas; a hook on Revit's own thread swallows what the steering took, and
/// Revit never hears it. A box with the caret keeps its keys.
/// </summary>
internal sealed class NavigationHook
{
    /// <summary>
    /// These are bit flags combined in Held. Forward and Back together give 3.
    /// </summary>
    public const int Forward = 1, Back = 2, Left = 4, Right = 8, Down = 16, Up = 32;
    public const int Look = 1, Orbit = 2;

    const uint Space = 0x20;
    const long HeartbeatMs = 300, WheelMs = 600, PressSettleMs = 50;

    bool Ours => enabled && !standing;

    readonly Action wake;
    /// <summary>
    /// The delegates live in fields so the collector can't free them while Windows still calls
    /// them.
    /// </summary>
    HookProc? mouseProc, keyProc, revitMouseProc, revitKeyProc;
    IntPtr mouseHook, keyHook, revitMouseHook, revitKeyHook;
    uint thread;
    int wakePosted;

    volatile bool enabled;
    volatile bool standing;

    // Keys whose hold the steering took; Revit's thread swallows them until they go up.
    readonly bool[] taken = new bool[256];

    IntPtr canvas, owner;
    volatile int drag;
    int dragButtonUp;
    int dragKey;
    int lastX, lastY;
    long dragAt;
    int movedX, movedY;

    volatile int mask;
    volatile bool armed;
    int spaces, wheels, turns;
    volatile int turnX, turnY;

    // True when the wheel turns the view instead of reaching Revit.
    volatile bool glides;

    readonly HashSet<uint> held = [];
    // Keys whose down went on to Revit, until they go up.
    readonly HashSet<uint> passed = [];
    readonly Stopwatch clock = Stopwatch.StartNew();
    /// <summary>
    /// Half of MinValue reads as "long ago" without overflow when subtracted from the elapsed time.
    /// Steering() is false until the first Beat, and the wheel window is closed from the start.
    /// </summary>
    long beatAt = long.MinValue / 2;
    long wheelAt = long.MinValue / 2;

    readonly ConcurrentQueue<(int mode, int x, int y)> presses = new();

    public NavigationHook(Action wake) => this.wake = wake;

    public int Held => mask;
    public int Drag => drag;
    public bool Pending =>
        mask != 0 || drag != 0 || !presses.IsEmpty
        || Volatile.Read(ref spaces) != 0 || Volatile.Read(ref wheels) != 0
        || Volatile.Read(ref turns) != 0;

    /// <summary>When the hooks last saw input for the steering, in Stopwatch ticks.</summary>
    public long InputAt => Volatile.Read(ref inputAt);

    /// <summary>The steering calls this; proof that it still watches.</summary>
    public void Beat() => Volatile.Write(ref beatAt, clock.ElapsedMilliseconds);

    /// <summary>
    /// A press the viewer made over Revit's canvas, handed over by the input
    /// thread: mode 1 is a left-button drag, 2 a right-button drag.
    /// </summary>
    public bool TakePress(out int mode, out int x, out int y)
    {
        if (presses.TryDequeue(out var press))
        {
            (mode, x, y) = press;
            return true;
        }

        (mode, x, y) = (0, 0, 0);
        return false;
    }

    /// <summary>
    /// The drag the hook has seen since it was last taken. Positive is right
    /// and down.
    /// </summary>
    public void TakeDrag(out int dx, out int dy)
    {
        dx = Interlocked.Exchange(ref movedX, 0);
        dy = Interlocked.Exchange(ref movedY, 0);
    }

    /// <summary>
    /// Several Space presses before a take read as one.
    /// </summary>
    public bool TakeSpace() => Interlocked.Exchange(ref spaces, 0) != 0;
    public bool TakeWheel() => Interlocked.Exchange(ref wheels, 0) != 0;

    /// <summary>Wheel delta taken, with the point the wheel turned over.</summary>
    public int TakeTurns(out int x, out int y)
    {
        x = turnX;
        y = turnY;
        // Turns add up: three notches of 120 give 360. The point is where the latest turn
        // happened.
        return Interlocked.Exchange(ref turns, 0);
    }

    public void Start()
    {
        // Hooks on Revit's own thread swallow what the steering took.
        revitMouseProc = RevitMouse;
        revitKeyProc = RevitKey;
        // These are thread hooks on the calling thread, so Start must run on Revit's thread.
        revitMouseHook = SetWindowsHookExW(WH_MOUSE, revitMouseProc, IntPtr.Zero, GetCurrentThreadId());
        revitKeyHook = SetWindowsHookExW(WH_KEYBOARD, revitKeyProc, IntPtr.Zero, GetCurrentThreadId());

        new Thread(Run) { IsBackground = true, Name = "IDColab Live View input",
            Priority = ThreadPriority.Highest }.Start();
    }

    public void Stop()
    {
        enabled = false;
        if (revitMouseHook != IntPtr.Zero)
            UnhookWindowsHookEx(revitMouseHook);
        if (revitKeyHook != IntPtr.Zero)
            UnhookWindowsHookEx(revitKeyHook);
        if (thread != 0)
            PostThreadMessageW(thread, WM_STOP, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// Arms the hooks over the given canvas, disarms them over any other window.
    /// Cheap when nothing changed, so the steering's beat can call it blind.
    /// </summary>
    public void Update(bool on, IntPtr canvasWindow, IntPtr ownerWindow, bool glide = false)
    {
        canvas = canvasWindow;
        owner = ownerWindow;
        glides = glide;

        // A zero canvas disables the hooks whatever on says.
        var want = on && canvasWindow != IntPtr.Zero;
        var was = enabled;
        enabled = want;

        // Keys taken for a hold that has already ended are let go, so the
        // next press of them isn't swallowed.
        if (!want)
        {
            // Once disabled, the keys need a new click or the canvas focus to be armed again.
            armed = false;
            // A key still physically down keeps its claim, so its coming release is swallowed too.
            for (var k = 0; k < taken.Length; k++)
                if (taken[k] && (GetAsyncKeyState(k) & 0x8000) == 0)
                    taken[k] = false;
        }

        // Low-level hooks call back on the thread that set them, and that thread must pump
        // messages, so setting and removing them happens in Run's loop.
        if (want != was && thread != 0)
            PostThreadMessageW(thread, WM_HOOKS, IntPtr.Zero, IntPtr.Zero);
    }

    void Run()
    {
        thread = GetCurrentThreadId();
        mouseProc = MouseCallback;
        keyProc = KeyCallback;
        // A change made before thread was set posted nothing, so the state is applied here.
        if (enabled) Install();

        // A timer message per tenth keeps the held-key truths honest even when no
        // input reaches us: a release lost while Revit ran alone is noticed here.
        SetTimer(IntPtr.Zero, IntPtr.Zero, 100, IntPtr.Zero);

        var tick = 0;
        // GetMessageW returns 0 on WM_QUIT and -1 on error, and both end the loop, as does
        // WM_STOP.
        while (GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0 && msg.message != WM_STOP)
        {
            try
            {
                if (msg.message == WM_FOCUS) FocusCanvas();

                if (msg.message == WM_HOOKS)
                {
                    if (enabled) Install(); else Remove();
                }

                if (msg.message == WM_WAKE)
                {
                    // Cleared before the callback runs: a wake that lands after
                    // it posts another.
                    Interlocked.Exchange(ref wakePosted, 0);

                    wake();
                }

                if (msg.message != WM_TIMER)
                    continue;

                // This is refreshed only on the timer, so Ours can lag by about 100 ms.
                standing = enabled && LiveRender.Holding;
                Truth();

                // Re-seat the hooks now and then while nothing is held.
                if (++tick % 300 == 0 && enabled && drag == 0 && held.Count == 0)
                    Install();
            }
            catch (Exception e)
            {
                // Logged three times and never again: a failure here shouldn't
                // take the input thread with it.
                if (++threadFailures <= 3)
                    Log.Error("live view: input thread", e);
            }
        }

        // The hooks go when the loop ends, on the thread that set them.
        Remove();
    }

    void Install()
    {
        // Removing first keeps a second hook from stacking. It also clears the drag, the held keys
        // and the mask, which is why the periodic re-seat waits until nothing is held.
        Remove();
        mouseHook = SetWindowsHookExW(WH_MOUSE_LL, mouseProc!, GetModuleHandleW(null), 0);
        keyHook = SetWindowsHookExW(WH_KEYBOARD_LL, keyProc!, GetModuleHandleW(null), 0);
        if (mouseHook == IntPtr.Zero || keyHook == IntPtr.Zero)
            Log.Info($"live view: input hook failed: {Marshal.GetLastWin32Error()}");
    }

    void Remove()
    {
        if (mouseHook != IntPtr.Zero) UnhookWindowsHookEx(mouseHook);
        if (keyHook != IntPtr.Zero) UnhookWindowsHookEx(keyHook);
        mouseHook = keyHook = IntPtr.Zero;
        drag = 0;
        held.Clear();
        mask = 0;
    }

    /// <summary>
    /// A release that went unheard is noticed here: the key no longer down or
    /// the button no longer held, yet the hold still standing.
    /// </summary>
    void Truth()
    {
        var released = false;
        // No release is inferred in the first 50 ms after the press.
        if (drag != 0 && clock.ElapsedMilliseconds - dragAt > PressSettleMs &&
            (GetAsyncKeyState(dragKey) & 0x8000) == 0)
        {
            drag = 0;
            released = true;
        }

        foreach (var gone in held.Where(k => (GetAsyncKeyState((int)k) & 0x8000) == 0).ToList())
        {
            held.Remove(gone);
            released = true;
        }

        if (!released) return;

        PublishHeld();
        Log.Info("live view: a gesture's release went unheard, ended it");
        Wake();
    }

    /// <summary>
    /// Whether the steering still beats and either the form or Revit is the
    /// foreground window.
    /// </summary>
    bool Steering()
    {
        // When the beat is older than 300 ms, moves pass and the cursor is freed.
        if (clock.ElapsedMilliseconds - Volatile.Read(ref beatAt) > HeartbeatMs)
            return false;

        var foreground = GetForegroundWindow();
        // The foreground must be the form or the canvas's top-level window.
        return foreground == owner || foreground == GetAncestor(canvas, GA_ROOT);
    }

    long inputAt;

    void Wake()
    {
        Volatile.Write(ref inputAt, Stopwatch.GetTimestamp());

        // Only one WM_WAKE is in flight at a time. A burst of moves costs a single wake.
        if (Interlocked.Exchange(ref wakePosted, 1) == 0)
            PostThreadMessageW(thread, WM_WAKE, IntPtr.Zero, IntPtr.Zero);
    }

    bool OverCanvas(POINT pt)
    {
        var under = WindowFromPoint(pt);
        var ours = canvas;
        return under == ours || IsChild(ours, under);
    }

    int threadFailures;

    /// <summary>
    /// Revit's own thread: clicks and moves aimed at the canvas are swallowed
    /// while the steering owns them; moves with the middle button down pass.
    /// </summary>
    nint RevitMouse(int code, IntPtr message, nint data)
    {
        try
        {
            if (code == 0 && Ours)
            {
                var type = message.ToInt32();
                if (type is WM_LBUTTONDOWN or WM_LBUTTONUP or WM_LBUTTONDBLCLK
                    or WM_RBUTTONDOWN or WM_RBUTTONUP or WM_RBUTTONDBLCLK
                    || type == WM_MOUSEMOVE && (GetKeyState(VK_MBUTTON) & 0x8000) == 0)
                {
                    // The hook data starts with the cursor point, eight bytes, so the window
                    // handle the message is aimed at sits at offset 8.
                    var aimed = Marshal.ReadIntPtr(data, 8);
                    if (aimed == canvas || IsChild(canvas, aimed))
                        return (IntPtr)1;
                }
            }
        }
        catch (Exception e)
        {
            Log.Error("live view: mouse on Revit's thread", e);
        }

        return CallNextHookEx(revitMouseHook, code, message, data);
    }

    nint RevitKey(int code, IntPtr key, IntPtr flags)
    {
        try
        {
            // Ours while we carry it; the key's release lets it go.
            var vk = key.ToInt32();
            // The range check keeps taken's index inside its 256 entries.
            if (code == 0 && vk is >= 0 and < 256 && taken[vk])
            {
                // Bit 31 of a keyboard hook's flags marks a release. The key is swallowed down and
                // up, and only its release clears the claim.
                if ((flags.ToInt64() & 0x80000000L) != 0)
                    taken[vk] = false;

                return (IntPtr)1;
            }
        }
        catch (Exception e)
        {
            Log.Error("live view: keys on Revit's thread", e);
        }

        return CallNextHookEx(revitKeyHook, code, key, flags);
    }

    nint MouseCallback(int code, nint wParam, nint lParam)
    {
        if (code < 0)
            return CallNextHookEx(mouseHook, code, wParam, lParam);

        try
        {
            return Mouse(code, wParam, lParam);
        }
        catch (Exception e)
        {
            if (++threadFailures <= 3)
                Log.Error("live view: mouse hook", e);
            return CallNextHookEx(mouseHook, code, wParam, lParam);
        }
    }

    nint Mouse(int code, nint wParam, nint lParam)
    {
        var type = (int)wParam;
        // These are screen coordinates from the low-level mouse data.
        var x = Marshal.ReadInt32(lParam, 0);
        var y = Marshal.ReadInt32(lParam, 4);

        // A drag the steering owns: every move adds to the gesture's displacement.
        if (drag != 0)
        {
            if (type == WM_MOUSEMOVE)
            {
                // A lost button release ends the drag.
                if (clock.ElapsedMilliseconds - dragAt > PressSettleMs
                    && (GetAsyncKeyState(dragKey) & 0x8000) == 0)
                {
                    drag = 0;
                    Wake();
                    return CallNextHookEx(mouseHook, code, wParam, lParam);
                }

                // Deltas are measured from lastX/lastY. While steering the move is swallowed, so
                // the cursor and lastX stay at the drag's start. A drag begun at (500,300) that
                // reports (507,296) adds 7 and -4, and the next move is measured from (500,300)
                // again.
                Interlocked.Add(ref movedX, x - lastX);
                Interlocked.Add(ref movedY, y - lastY);
                Wake();

                // While steering, the cursor stays where the drag began.
                if (Steering()) return (IntPtr)1;

                // Not steering, the cursor really moves, so the base follows it.
                lastX = x;
                lastY = y;
                return CallNextHookEx(mouseHook, code, wParam, lParam);
            }

            if (type == dragButtonUp)
            {
                drag = 0;
                Wake();
            }
            return CallNextHookEx(mouseHook, code, wParam, lParam);
        }

        // While keys are held or the wheel just turned, the cursor stays put.
        if (Ours && type == WM_MOUSEMOVE && (mask != 0 || clock.ElapsedMilliseconds - Volatile.Read(ref wheelAt) < WheelMs))
        {
            if (Steering()) return (IntPtr)1;
        }

        // Revit hears these, always; with hovering off, or over anything but
        // its canvas, they pass through untouched.
        if (!Ours || type is not (WM_MOUSEWHEEL or WM_MBUTTONDOWN or WM_LBUTTONDOWN or WM_RBUTTONDOWN))
            return CallNextHookEx(mouseHook, code, wParam, lParam);

        if (!OverCanvas(new POINT { X = x, Y = y }))
        {
            // A click elsewhere disarms the keys; a wheel turn elsewhere doesn't.
            if (type != WM_MOUSEWHEEL)
                armed = false;
            return CallNextHookEx(mouseHook, code, wParam, lParam);
        }

        // A disabled form means a dialog of its own is up.
        if (owner != IntPtr.Zero && !IsWindowEnabled(owner))
            return CallNextHookEx(mouseHook, code, wParam, lParam);

        if (type == WM_MOUSEWHEEL && glides)
        {
            // The wheel delta is the high word of mouseData at offset 8. The arithmetic shift
            // keeps its sign: 0xFF880000 gives -120 and 0x00780000 gives 120.
            Interlocked.Add(ref turns, Marshal.ReadInt32(lParam, 8) >> 16);
            turnX = x;
            turnY = y;
            Volatile.Write(ref wheelAt, clock.ElapsedMilliseconds);
            Wake();
            return (IntPtr)1;
        }

        if (type == WM_MOUSEWHEEL || type == WM_MBUTTONDOWN)
        {
            // The flag is 0 or 1, so several turns or presses before TakeWheel read as one.
            Interlocked.Exchange(ref wheels, 1);
            Wake();
            return CallNextHookEx(mouseHook, code, wParam, lParam);
        }

        armed = true;
        // Raising the window and moving the focus wait for the loop rather than running inside the
        // hook call.
        PostThreadMessageW(thread, WM_FOCUS, IntPtr.Zero, IntPtr.Zero);

        var leftButton = type == WM_LBUTTONDOWN;

        // The release is read from the physical button, so swapped buttons swap it.
        var swapButton = GetSystemMetrics(SM_SWAPBUTTON) != 0;
        var button = leftButton ? 1 : 2;
        dragButtonUp = leftButton ? WM_LBUTTONUP : WM_RBUTTONUP;
        dragKey = leftButton != swapButton ? VK_LBUTTON : VK_RBUTTON;
        dragAt = clock.ElapsedMilliseconds;
        lastX = x;
        lastY = y;
        // The counters are zeroed and the start point set before drag is raised. Moves are counted
        // only against this drag's start.
        Interlocked.Exchange(ref movedX, 0);
        Interlocked.Exchange(ref movedY, 0);
        presses.Enqueue((button, x, y));
        drag = button;

        Wake();
        // The button down passes on; RevitMouse swallows it on Revit's thread when it is aimed at
        // the canvas.
        return CallNextHookEx(mouseHook, code, wParam, lParam);
    }

    nint KeyCallback(int code, nint wParam, nint lParam)
    {
        if (code < 0)
            return CallNextHookEx(keyHook, code, wParam, lParam);

        try
        {
            return Key(code, wParam, lParam);
        }
        catch (Exception e)
        {
            if (++threadFailures <= 3)
                Log.Error("live view: key hook", e);
            return CallNextHookEx(keyHook, code, wParam, lParam);
        }
    }

    nint Key(int code, nint wParam, nint lParam)
    {
        var type = (int)wParam;
        var down = type is WM_KEYDOWN or WM_SYSKEYDOWN;
        var up = type is WM_KEYUP or WM_SYSKEYUP;

        // vkCode sits at offset 0 and flags at offset 8 of the low-level keyboard data.
        var vk = (uint)Marshal.ReadInt32(lParam, 0);
        var flags = (uint)Marshal.ReadInt32(lParam, 8);

        // Keys outside the table never enter held or taken.
        if (!Keys.ContainsKey(vk))
            return CallNextHookEx(keyHook, code, wParam, lParam);

        if (up)
        {
            // The release still passes on; Revit's thread hook swallows it when taken.
            passed.Remove(vk);
            if (held.Remove(vk))
            {
                PublishHeld();
                Wake();
            }
            return CallNextHookEx(keyHook, code, wParam, lParam);
        }

        if (!down)
            return CallNextHookEx(keyHook, code, wParam, lParam);

        // Autorepeat of a key already held goes nowhere.
        if (held.Contains(vk))
            return 1;

        // A hold whose down Revit saw stays Revit's, so its autorepeat cannot claim it midway.
        var ours = !passed.Contains(vk) && KeysAreOurs(vk, flags);

        // Taken for the whole hold or not at all, so a release always answers the same way.
        taken[(int)vk] = ours;
        if (!ours)
        {
            passed.Add(vk);
            return CallNextHookEx(keyHook, code, wParam, lParam);
        }

        held.Add(vk);
        if (vk == Space) Interlocked.Exchange(ref spaces, 1);
        PublishHeld();
        Wake();
        // The down passes on here; RevitKey swallows it on Revit's thread through taken.
        return CallNextHookEx(keyHook, code, wParam, lParam);
    }

    void PublishHeld()
    {
        var motion = 0;
        // W and D held give 1|8 = 9. W and the 0x26 entry both give Forward, 1, and Space adds 0.
        foreach (var k in held) motion |= Keys[k];
        mask = motion;
    }

    bool KeysAreOurs(uint vk, uint flags)
    {
        if (!Ours || owner == IntPtr.Zero) return false;

        // Alt combinations always go to Revit.
        if ((flags & LLKHF_ALTDOWN) != 0) return false;

        // Ctrl+S passes to Revit's Save.
        if (vk == 'S' && held.Count == 0 && (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0) return false;

        if (!IsWindowEnabled(owner)) return false;

        var foreground = GetForegroundWindow();
        if (foreground != owner && foreground != GetAncestor(canvas, GA_ROOT))
            return false;

        // A click on the canvas arms the keys.
        if (armed)
            return true;

        // The keyboard focus on the canvas wins over the cursor.
        var thread2 = GetWindowThreadProcessId(owner, out _);
        var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
        var known = thread2 != 0 && GetGUIThreadInfo(thread2, ref info);
        if (known && info.hwndFocus != IntPtr.Zero)
        {
            var focus = info.hwndFocus;
            if (focus == canvas || IsChild(canvas, focus))
                return true;
        }

        if (!GetCursorPos(out var pt) || !OverCanvas(pt))
            return false;

        // A caret or an edit-class window with the focus keeps its keys.
        if (known)
        {
            if (info.hwndCaret != IntPtr.Zero)
                return false;

            var name = new StringBuilder(64);
            if (info.hwndFocus != IntPtr.Zero &&
                GetClassNameW(info.hwndFocus, name, name.Capacity) > 0 &&
                name.ToString().IndexOf("edit", StringComparison.OrdinalIgnoreCase) >= 0)
                return false;
        }

        return true;
    }

    /// <summary>
    /// Brings the canvas's top-level window to the front and gives the canvas
    /// the keyboard focus.
    /// </summary>
    void FocusCanvas()
    {
        var form = owner;
        var target = canvas;
        if (form == IntPtr.Zero || target == IntPtr.Zero)
            return;

        // A canvas that is itself top-level leaves the form as the target.
        var top = GetAncestor(target, GA_ROOT);
        if (top != IntPtr.Zero && top != target)
            form = top;

        try
        {
            var ours = GetCurrentThreadId();
            var theirs = GetWindowThreadProcessId(form, out _);
            var foreground = GetForegroundWindow();

            if (foreground != form)
            {
                var front = foreground != IntPtr.Zero
                    ? GetWindowThreadProcessId(foreground, out _) : 0;
                // A thread already joined or the same as ours is skipped. Each join made is undone
                // after the raise, and a failed join is never undone.
                var joinedFront = front != 0 && front != ours && AttachThreadInput(ours, front, true);
                var joinedForm = theirs != 0 && theirs != front && AttachThreadInput(ours, theirs, true);

                BringWindowToTop(form);
                // SetForegroundWindow can report success without taking effect, so the foreground
                // is read again.
                var raised = SetForegroundWindow(form) && GetForegroundWindow() == form;

                if (joinedForm)
                    AttachThreadInput(ours, theirs, false);
                if (joinedFront)
                    AttachThreadInput(ours, front, false);

                if (!raised)
                    SwitchToThisWindow(form, true);
            }

            var state = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
            // The canvas or one of its children already has the focus, so nothing is moved.
            if (theirs != 0 && GetGUIThreadInfo(theirs, ref state) &&
                (state.hwndFocus == target || IsChild(target, state.hwndFocus)))
                return;

            if (theirs != 0 && AttachThreadInput(ours, theirs, true))
            {
                // SetFocus acts only within the joined input queue, hence the join with the form's
                // thread.
                SetFocus(target);
                AttachThreadInput(ours, theirs, false);
            }
        }
        catch (Exception e)
        {
            Log.Info($"live view: focus: {Log.Private(e)}");
        }
    }

    static readonly Dictionary<uint, int> Keys = new()
    {
        ['W'] = Forward, ['S'] = Back, ['A'] = Left, ['D'] = Right, ['Q'] = Down, ['E'] = Up,
        [0x26] = Forward, [0x28] = Back, [0x25] = Left, [0x27] = Right,
        [Space] = 0,
    };

    #region Native

    [StructLayout(LayoutKind.Sequential)]
    struct GUITHREADINFO
    {
        public int cbSize;
        public uint flags;
        public nint hwndActive, hwndFocus, hwndCapture, hwndMenuOwner;
        public nint hwndMoveSize, hwndCaret;
        public RECT rcCaret;
    }

    struct POINT { public int X, Y; }
    struct RECT { public int Left, Top, Right, Bottom; }
    struct MSG { public nint hwnd; public uint message; public nint wParam, lParam; public uint time; public POINT pt; }

    delegate nint HookProc(int code, nint wParam, nint lParam);

    const int WH_KEYBOARD = 2, WH_MOUSE = 7, WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
    const int WM_MOUSEMOVE = 0x200, WM_LBUTTONDOWN = 0x201, WM_LBUTTONUP = 0x202, WM_LBUTTONDBLCLK = 0x203;
    const int WM_RBUTTONDOWN = 0x204, WM_RBUTTONUP = 0x205, WM_RBUTTONDBLCLK = 0x206;
    const int WM_MBUTTONDOWN = 0x207, WM_MOUSEWHEEL = 0x20A;
    const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105;
    const int VK_LBUTTON = 0x1, VK_RBUTTON = 0x2, VK_MBUTTON = 0x4, VK_CONTROL = 0x11, SM_SWAPBUTTON = 23;
    const uint LLKHF_ALTDOWN = 0x20u;
    const uint WM_TIMER = 0x113, WM_APP = 0x8000, WM_STOP = WM_APP + 7, WM_FOCUS = WM_APP + 8,
        WM_WAKE = WM_APP + 9, WM_HOOKS = WM_APP + 10;

    const int GA_ROOT = 2;

    [DllImport("user32.dll", SetLastError = true)] static extern nint SetWindowsHookExW(int id, HookProc proc, nint module, uint thread);
    [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport("user32.dll")] static extern nint CallNextHookEx(nint hook, int code, nint wParam, nint lParam);
    [DllImport("user32.dll")] static extern nint WindowFromPoint(POINT pt);
    [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT pt);
    [DllImport("user32.dll")] static extern bool IsChild(nint parent, nint child);
    [DllImport("user32.dll")] static extern bool IsWindowEnabled(nint h);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
    [DllImport("user32.dll")] static extern bool SetForegroundWindow(nint h);
    [DllImport("user32.dll")] static extern bool BringWindowToTop(nint h);
    [DllImport("user32.dll")] static extern void SwitchToThisWindow(nint h, bool altTab);
    [DllImport("user32.dll")] static extern nint SetFocus(nint h);
    [DllImport("user32.dll")] static extern bool AttachThreadInput(uint attach, uint to, bool on);
    [DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(nint h, out uint pid);
    [DllImport("user32.dll")] static extern bool GetGUIThreadInfo(uint thread, ref GUITHREADINFO info);
    [DllImport("user32.dll")] static extern nint GetAncestor(nint h, uint flags);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern int GetClassNameW(nint h, StringBuilder name, int max);
    [DllImport("user32.dll")] static extern short GetAsyncKeyState(int key);
    [DllImport("user32.dll")] static extern short GetKeyState(int key);
    [DllImport("user32.dll")] static extern int GetSystemMetrics(int index);
    [DllImport("user32.dll")] static extern int GetMessageW(out MSG msg, nint hwnd, uint min, uint max);
    [DllImport("user32.dll")] static extern bool PostThreadMessageW(uint thread, uint msg, nint w, nint l);
    [DllImport("user32.dll")] static extern nint SetTimer(nint hwnd, nint id, uint ms, nint proc);
    [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] static extern nint GetModuleHandleW(string? name);

    #endregion
}
