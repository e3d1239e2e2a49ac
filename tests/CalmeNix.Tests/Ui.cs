using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CalmeNix.Tests
{
    /// <summary>
    /// What the window tests share: a fresh working folder, the private controls of a form, and a
    /// timer on the UI thread that answers the message boxes the form opens.
    /// </summary>
    internal static class Ui
    {
        public static string EnterTempFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "calmenix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.CurrentDirectory = dir;
            return dir;
        }

        public static T Control<T>(Form form, string name)
        {
            return (T)form.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Answers every message box with answer(caption) and lists the captions in the order seen.
        /// </summary>
        public static List<string> AnswerBoxes(Func<string, DialogResult> answer)
        {
            List<string> captions = new List<string>();
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
                {
                    captions.Add(box.Text);
                    box.DialogResult = answer(box.Text);
                }
            };
            timer.Start();
            return captions;
        }
    }
}
