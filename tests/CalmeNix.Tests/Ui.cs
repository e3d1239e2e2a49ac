/*
 * Shared setup for the window tests, with test parallelization turned off for the assembly,
 * because the helpers change the process's current directory and a static timer and bind one fixed
 * port. A test moves into a fresh folder and starts the box answerer before the form shows
 * anything. It then either runs the form until it closes or pumps the message loop until a
 * condition holds. Meanwhile a local HttpListener serves files from an in-memory map.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalmeNix.Tests
{
    /// <summary>
    /// What the window tests share: a fresh working folder, the private controls of a form, a
    /// timer on the UI thread that answers the message boxes, and a server on 127.0.0.1.
    /// </summary>
    internal static class Ui
    {
        /// <summary>
        /// The port of App.config's ReleaseInfoUrl.
        /// </summary>
        public const string Server = "http://127.0.0.1:50123/";

        public static string EnterTempFolder()
        {
            // A new GUID per call gives each test an empty folder. Nothing here removes it
            // afterwards.
            string dir = Path.Combine(Path.GetTempPath(), "calmenix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            return dir;
        }

        public static T Control<T>(Form form, string name)
        {
            // Looks the field up on the form's runtime type, so the name must be a private
            // instance field declared by that class. A wrong name makes GetField return null, and
            // the GetValue call then throws NullReferenceException.
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Only one timer exists at a time. A new AnswerBoxes call disposes the old one, so earlier
        /// caption lists stop growing.
        /// </summary>
        private static System.Windows.Forms.Timer timer;

        /// <summary>
        /// From now on answers every message box with No (an OK box just closes) and lists their
        /// captions in the order seen.
        /// </summary>
        public static List<string> AnswerBoxes()
        {
            List<string> captions = new List<string>();
            timer?.Dispose();
            // A WinForms timer ticks on the UI thread inside any message loop, including the modal
            // loop of an open box, so it can close boxes while the code that opened them waits.
            timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // Boxes are found by the type name MessageBoxForm. ToList copies the matches
                // first, because setting DialogResult closes a modal form and changes OpenForms.
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    captions.Add(box.Text);
                    box.DialogResult = DialogResult.No;
                }
            };
            timer.Start();
            return captions;
        }

        public static void WaitFor(Func<bool> done)
        {
            // Runs at most 2000 rounds of 10 ms plus event processing, about 20 seconds. On
            // timeout it returns quietly and leaves the failure to the caller's assertions.
            for (int i = 0; i < 2000 && !done(); i++)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        /// <summary>
        /// Serves the given paths, with byte ranges; any other path answers 404.
        /// </summary>
        public static HttpListener Serve(Dictionary<string, byte[]> files)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(Server);
            listener.Start();
            // Requests are handled on a pool thread, one at a time.
            Task.Run(() =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        // The catch below ends the task when GetContext throws
                        // HttpListenerException. Other exceptions are not caught here.
                        context = listener.GetContext();
                    }
                    catch (HttpListenerException)
                    {
                        return;
                    }
                    HttpListenerResponse response = context.Response;
                    if (!files.TryGetValue(context.Request.Url.AbsolutePath, out byte[] body))
                    {
                        response.StatusCode = 404;
                        response.Close();
                        continue;
                    }
                    // Every served path advertises byte ranges.
                    response.AddHeader("Accept-Ranges", "bytes");
                    string range = context.Request.Headers["Range"];
                    if (range != null)
                    {
                        // Accepts only a closed range, bytes=a-b, with bounds that fit an int. For
                        // example, bytes=2-4 of a 10-byte body answers 206 with Content-Range
                        // bytes 2-4/10 and three bytes.
                        int[] bounds = range.Substring("bytes=".Length).Split('-').Select(int.Parse).ToArray();
                        response.StatusCode = 206;
                        response.AddHeader("Content-Range", "bytes " + bounds[0] + "-" + bounds[1] + "/" + body.Length);
                        body = body.Skip(bounds[0]).Take(bounds[1] - bounds[0] + 1).ToArray();
                    }
                    response.ContentLength64 = body.Length;
                    // HEAD gets the status and headers, the length included, but no body.
                    if (context.Request.HttpMethod != "HEAD")
                    {
                        response.OutputStream.Write(body, 0, body.Length);
                    }
                    response.Close();
                }
            });
            return listener;
        }
    }
}
