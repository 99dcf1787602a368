/*
 * Ui starts one background STA thread with a WinForms message loop the first time it is needed,
 * and Run, Call, Click, Open and the other helpers pass their work to that thread through
 * Control.Invoke. Because the same thread stays up, the form's async continuations resume there
 * between calls. A 100 ms timer on that thread closes message boxes, stores their texts in
 * Messages and returns Answer. Reflection reaches Form1's private members, the program's settings
 * and Mono's private dialog fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace PelvaNix.Tests
{
    /// <summary>
    /// One UI thread with a message loop for all tests: the form's async handlers continue on it,
    /// and message boxes that the program shows are answered and their texts kept.
    /// </summary>
    internal static class Ui
    {
        private static Control marshal;
        public static readonly List<string> Messages = new List<string>();
        public static DialogResult Answer = DialogResult.Yes;

        private static Control Marshal()
        {
            lock (Messages)
            {
                // The check and the creation both happen under the Messages lock, so two first
                // callers still start only one thread.
                if (marshal == null)
                {
                    var ready = new ManualResetEventSlim();
                    var thread = new Thread(() =>
                    {
                        // The control is created on the UI thread, so its handle belongs to that
                        // thread and Invoke runs delegates there.
                        marshal = new Control();
                        marshal.CreateControl();
                        var closer = new System.Windows.Forms.Timer { Interval = 100 };
                        closer.Tick += (s, e) => AnswerMessageBoxes();
                        closer.Start();
                        // The handle exists at this point, so calls that Invoke queues before
                        // Application.Run starts are handled once the loop runs.
                        ready.Set();
                        Application.Run();
                    });
                    // WinForms dialogs need a single-threaded apartment.
                    thread.SetApartmentState(ApartmentState.STA);
                    // A background thread keeps the endless message loop from holding the test
                    // process open.
                    thread.IsBackground = true;
                    thread.Start();
                    ready.Wait();
                }
                return marshal;
            }
        }

        private static void AnswerMessageBoxes()
        {
            // ToList copies the matches first, because closing a box changes OpenForms while it is
            // being enumerated.
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList())
            {
                lock (Messages)
                {
                    // msgbox_text is a non-public field of Mono's message box form; tests read the
                    // collected texts through Messages.
                    Messages.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                }
                // Answer is read when the timer ticks, so a test sets it before the action that
                // shows the box.
                box.DialogResult = Answer;
                box.Close();
            }
        }

        /// <summary>
        /// Invoke blocks the caller until the delegate has finished on the UI thread, and
        /// exceptions come back to the caller.
        /// </summary>
        public static T Run<T>(Func<T> action) => (T)Marshal().Invoke(action);

        public static void Run(Action action) => Marshal().Invoke(action);

        /// <summary>Waits, with the UI thread running, until the condition holds there.</summary>
        public static void WaitFor(Func<bool> condition, int seconds = 60)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            // The condition is checked on the UI thread, and only the calling thread sleeps, so
            // pending handlers keep running in between.
            while (!Run(condition))
            {
                if (DateTime.UtcNow > until)
                {
                    throw new TimeoutException("Condition not met; messages: " + string.Join(" | ", Messages));
                }
                Thread.Sleep(100);
            }
        }

        public static object Call(object target, string method, params object[] arguments)
        {
            // Overloads are told apart only by their parameter count and the first match is used;
            // First throws if nothing matches.
            MethodInfo info = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)
                .First(m => m.Name == method && m.GetParameters().Length == arguments.Length);
            return Run(() => info.Invoke(target, arguments));
        }

        /// <summary>Raises a designer-wired event the way a user would, e.g. a button click.</summary>
        public static void Click(Form1 form, string button) => Run(() => ((Button)Field(form, button)).PerformClick());

        public static object Field(object target, string name)
        {
            // Each base type is checked in turn, because GetField on the derived type does not
            // return private fields declared in its bases.
            for (Type type = target.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                if (field != null)
                {
                    return field.GetValue(target);
                }
            }
            throw new MissingFieldException(target.GetType().Name, name);
        }

        public static T Field<T>(object target, string name) => (T)Field(target, name);

        /// <summary>
        /// Starts the main window on a data folder, as the program does after its settings name
        /// that folder. Messages shown before are forgotten.
        /// </summary>
        public static Form1 Open(string dataDir)
        {
            lock (Messages)
            {
                // The timer adds to Messages from the UI thread, so clearing it takes the same
                // lock.
                Messages.Clear();
            }
            return Run(() =>
            {
                Setting("DataDir", dataDir);
                var form = new Form1();
                form.Show();
                return form;
            });
        }

        /// <summary>Reads or, with a value, writes one of the program's user settings.</summary>
        public static object Setting(string name, object value = null)
        {
            Type settings = typeof(Form1).Assembly.GetType("PelvaNix.Properties.Settings");
            var instance = (System.Configuration.ApplicationSettingsBase)settings.GetProperty("Default").GetValue(null);
            if (value != null)
            {
                // The indexer changes the value in memory only; Save is not called.
                instance[name] = value;
            }
            return instance[name];
        }

        public static void Close(Form1 form) => Run(() => form.Close());

        /// <summary>
        /// Answers the next file dialog (Mono's own) with the given path, as a user typing the name
        /// and pressing Open/Save would.
        /// </summary>
        public static void AnswerFileDialog(string path) => Run(() =>
        {
            // The returned timer polls until the modal dialog opens, so this is called before the
            // action that shows it. The dialog's own modal loop keeps the timer ticking.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.GetType().Name == "DialogForm");
                if (box == null)
                {
                    return;
                }
                timer.Dispose();
                // The form's owner field holds the FileDialog, whose private name box and
                // Open/Save button are then filled in and clicked.
                object dialog = box.GetType().GetField("owner", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
                ((ComboBox)typeof(FileDialog).GetField("fileNameComboBox", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).Text = path;
                ((Button)typeof(FileDialog).GetField("openSaveButton", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(dialog)).PerformClick();
            };
            timer.Start();
        });

        public static string NewFolder()
        {
            // Each call makes a new folder named with a GUID; nothing here deletes it.
            string path = Path.Combine(Path.GetTempPath(), "pelvanix-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }
    }
}
