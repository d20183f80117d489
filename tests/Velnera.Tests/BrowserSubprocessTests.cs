/*
 * Tests for the 003 browser subprocess, each in a fresh sandbox holding the project's build
 * output. One test starts the exe, polls xwininfo for a window titled Form1, and asks it to close
 * the way a window manager would. It then expects the process to exit with code 0. The other tests
 * set registry values through the sandbox and call static OtherUtils methods inside it by name,
 * checking which proxy and which CEF folder come back. X11 holds the window helpers, which need
 * the xwininfo tool and libX11.so.6 on the test machine.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace Velnera.Tests
{
    /// <summary>
    /// 003 velnera.base.BrowserSubprocess：窗口程序（在 Xvfb 下），与 OtherUtils 的规则
    /// </summary>
    public class BrowserSubprocessTests
    {
        /// <summary>
        /// Name of the build output that each sandbox copies.
        /// </summary>
        private const string Project = "003_VelneraBase";

        [Fact]
        public void StartsShowingForm1AndEndsWhenItIsClosed()
        {
            using (var box = new Sandbox().CopyOutput(Project))
            using (var process = box.Start(Path.Combine(box.App, "velnera.base.BrowserSubprocess.exe")))
            {
                // Polls for up to 30 s; IntPtr.Zero means no window with this exact title
                // appeared.
                var window = X11.WaitForWindow("Form1", TimeSpan.FromSeconds(30));
                Assert.NotEqual(IntPtr.Zero, window);

                // Sends WM_DELETE_WINDOW, so the form closes as if the user clicked its close
                // button.
                X11.Close(window);

                // WaitForExit(15000) returns false if the process still runs after 15 s. The
                // assertion then fails before ExitCode is read.
                Assert.True(process.WaitForExit(15000));
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Runs the named static method of OtherUtils from the exe inside the sandbox, passing
        /// string arguments, and returns its result as a string.
        /// </summary>
        private static string Invoke(Sandbox box, string method, params string[] args) =>
            box.Invoke(Path.Combine(box.App, "velnera.base.BrowserSubprocess.exe"), "Velnera.Base.WebView.OtherUtils", method, args);

        [Theory]
        [InlineData(0, "192.0.2.1:8080", "")]
        [InlineData(1, "192.0.2.1:8080", "192.0.2.1:8080")]
        [InlineData(1, "http=192.0.2.1:8080;https=192.0.2.1:8443", "192.0.2.1:8080")]
        [InlineData(1, "http=192.0.2.7:3128", "192.0.2.7:3128")]
        [InlineData(1, "127.0.0.1:1080", "")]
        [InlineData(1, "127.0.0.1:8888", "127.0.0.1:8888")]
        public void ProxyComesFromTheIeSettings(int enabled, string server, string expected)
        {
            using (var box = new Sandbox().CopyOutput(Project))
            {
                // The per-user Internet Settings key, written only inside the sandbox.
                const string key = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Internet Settings";
                box.SetValue(key, "ProxyEnable", enabled).SetValue(key, "ProxyServer", server);

                Assert.Equal(expected, Invoke(box, "GetIEProxy"));
            }
        }

        [Fact]
        public void CefPathIsTheRegisteredFolderOnlyWhenItHoldsLibcef()
        {
            using (var box = new Sandbox().CopyOutput(Project))
            {
                // The folder is registered under version 3.3239.1723.0 and x64 before it holds
                // anything.
                var cef = Path.Combine(box.Root, "cef64");
                Directory.CreateDirectory(cef);
                box.SetValue(@"HKLM\Software\VelneRa\Cef\3.3239.1723.0\x64", "INSTALLPATH", cef);

                // An existing folder without libcef.dll gives "". An empty libcef.dll is enough to
                // return the folder. The bitness argument "64" reads the x64 key, so "x86" finds
                // nothing and gives "".
                Assert.Equal("", Invoke(box, "GetCefPath", "3.3239.1723.0", "64"));
                File.WriteAllText(Path.Combine(cef, "libcef.dll"), "");
                Assert.Equal(cef, Invoke(box, "GetCefPath", "3.3239.1723.0", "64"));
                Assert.Equal("", Invoke(box, "GetCefPath", "3.3239.1723.0", "x86"));
            }
        }
    }

    /// <summary>
    /// 在 Xvfb 上找窗口（xwininfo），并像窗口管理器那样请求关闭（WM_DELETE_WINDOW）
    /// </summary>
    internal static class X11
    {
        /// <summary>
        /// Runs "xwininfo -root -tree" every 200 ms until the deadline. It returns the id of the
        /// first window listed with exactly this title, or IntPtr.Zero when time runs out.
        /// </summary>
        public static IntPtr WaitForWindow(string title, TimeSpan timeout)
        {
            var until = DateTime.Now + timeout;
            while (DateTime.Now < until)
            {
                var info = new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true };
                using (var p = Process.Start(info))
                {
                    // A line such as 0x1a00003 "Form1": gives 0x1a00003. Regex.Escape makes dots
                    // or brackets in the title match literally.
                    var match = Regex.Match(p.StandardOutput.ReadToEnd(), "(0x[0-9a-f]+) \"" + Regex.Escape(title) + "\"");
                    // The output is read to the end before waiting, so a full pipe cannot keep
                    // xwininfo from exiting.
                    p.WaitForExit();
                    if (match.Success)
                    {
                        // The hex id is parsed base 16 into a long, so it keeps all 64 bits.
                        return new IntPtr(Convert.ToInt64(match.Groups[1].Value, 16));
                    }
                }
                Thread.Sleep(200);
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Mirrors Xlib's XClientMessageEvent on a 64-bit system: C longs become IntPtr, and
        /// data.l[5] becomes l0 to l4. Size 192 pads the struct to a full XEvent, which XSendEvent
        /// reads in full.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Size = 192)]
        private struct XClientMessageEvent
        {
            public int type;
            public IntPtr serial;
            public int send_event;
            public IntPtr display;
            public IntPtr window;
            public IntPtr message_type;
            public int format;
            public IntPtr l0, l1, l2, l3, l4;
        }

        [DllImport("libX11.so.6")]
        private static extern IntPtr XOpenDisplay(string name);

        [DllImport("libX11.so.6")]
        private static extern IntPtr XInternAtom(IntPtr display, string name, bool onlyIfExists);

        [DllImport("libX11.so.6")]
        private static extern int XSendEvent(IntPtr display, IntPtr window, bool propagate, IntPtr mask, ref XClientMessageEvent e);

        [DllImport("libX11.so.6")]
        private static extern int XCloseDisplay(IntPtr display);

        /// <summary>
        /// Opens the display named by DISPLAY and builds a client message. Its message_type is the
        /// WM_PROTOCOLS atom, it has format 32, and its first data long is the WM_DELETE_WINDOW
        /// atom.
        /// </summary>
        public static void Close(IntPtr window)
        {
            var display = XOpenDisplay(null);
            var e = new XClientMessageEvent
            {
                type = 33,
                window = window,
                message_type = XInternAtom(display, "WM_PROTOCOLS", false),
                format = 32,
                l0 = XInternAtom(display, "WM_DELETE_WINDOW", false),
            };
            // With propagate false and an empty event mask, X delivers the event to the client
            // that created the window, which here is the tested form.
            XSendEvent(display, window, false, IntPtr.Zero, ref e);
            // Closing the display flushes the queued send, so no separate XFlush is needed.
            XCloseDisplay(display);
        }
    }
}
