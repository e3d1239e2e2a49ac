/*
 * Starts the WinForms app, opening UpdaterForm when exactly one command-line argument is given and
 * Form1 otherwise.
 */
using System;
using System.IO.Compression;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Timers;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Diagnostics.Eventing.Reader;
using System.Runtime.Remoting;
using System.Net.Sockets;
using System.ComponentModel.Design;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using Timer = System.Timers.Timer;

namespace CalmeNix
{
    internal static class Program
    {
        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            // Zero or two or more arguments both open Form1.
            Application.Run(args.Length == 1 ? (Form)new UpdaterForm(args[0]) : new Form1());
        }
    }
}
