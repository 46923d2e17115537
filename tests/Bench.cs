using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AvrTarget;
using Microsoft.Win32;
using MonoStart;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ATmega.Tests {
    /// <summary>
    /// The real form, created and shown as Program does, from the settings given, with the
    /// stand-ins of stubs/: Mono's missing DataReceived and, when asked, a pseudo-terminal linked
    /// as COM1 (the program's first port) with the stand-in target on it.
    /// </summary>
    sealed class Bench : IDisposable {
        const string Key = "Software\\ATmegaLoader";
        public readonly ATmegaBoot Form;
        public readonly Pty Line;
        public BootTarget Target;
        public readonly List<string> StatusTexts = new List<string>();
        readonly System.Windows.Forms.Timer Events;

        public Bench(bool line, params string[] settings) {
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
            if (settings.Length > 0) {
                RegistryKey key = Registry.CurrentUser.CreateSubKey(Key);
                for (int i = 0; i < settings.Length; i += 2) {
                    key.SetValue(settings[i], settings[i + 1]);
                }
                key.Close();
            }
            if (line) {
                Line = new Pty("COM1");
            }
            Events = SerialEvents.Start();
            Form = new ATmegaBoot();
            Get<TextBox>("Status").TextChanged += delegate { StatusTexts.Add(Get<TextBox>("Status").Text); };
            Form.Show();
            Application.DoEvents();
        }

        public T Get<T>(string name) where T : Control {
            return (T)Form.Controls.Find(name, true)[0];
        }

        public string Text(string name) {
            return Form.Controls.Find(name, true)[0].Text;
        }

        public SerialPort Port {
            get { return (SerialPort)typeof(ATmegaBoot).GetField("Comm1", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form); }
        }

        public List<string> Messages {
            get {
                List<string> messages = new List<string>();
                foreach (object item in Get<ListBox>("MessageList").Items) {
                    messages.Add(item.ToString());
                }
                return messages;
            }
        }

        public void Click(string button) {
            Get<Button>(button).PerformClick();
        }

        /// <summary>
        /// Clicks a button that opens the file dialog and answers the dialog with path, or cancels
        /// it when path is null.
        /// </summary>
        public void OpenFile(string button, string path) {
            OpenFileDialog dialog = (OpenFileDialog)typeof(ATmegaBoot).GetField("OpenFileDialog", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Form);
            System.Windows.Forms.Timer accept = new System.Windows.Forms.Timer();
            if (path != null) {
                dialog.FileName = path;
            }
            accept.Interval = 20;
            accept.Tick += delegate {
                foreach (Form form in Application.OpenForms) {
                    if (form != Form && form.AcceptButton != null) {
                        accept.Dispose();
                        (path == null ? form.CancelButton : form.AcceptButton).PerformClick();
                        break;
                    }
                }
            };
            accept.Start();
            Click(button);
        }

        public void StartTarget(string ident) {
            Target = new BootTarget(Line, ident);
            Target.Start();
        }

        public bool Reported(string text) {
            lock (Target.Reports) {
                return Target.Reports.Contains(text);
            }
        }

        /// <summary>
        /// Runs the form's message loop until condition holds.
        /// </summary>
        public void WaitUntil(Func<bool> condition) {
            DateTime end = DateTime.Now.AddSeconds(20);
            while (!condition()) {
                Assert.True(DateTime.Now < end, "timed out");
                Application.DoEvents();
                Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Plays the target's side by hand: characters to the program.
        /// </summary>
        public void Write(string characters) {
            foreach (char c in characters) {
                Line.Write((byte)c);
            }
        }

        /// <summary>
        /// Plays the target's side by hand and has the form's DataReceived handler take the
        /// characters on another thread, as .NET's serial thread does, where a control touched
        /// without Invoke fails.
        /// </summary>
        public void WriteToWorkerThread(string characters) {
            Exception error = null;
            Thread worker = new Thread(delegate() {
                try {
                    typeof(ATmegaBoot).GetMethod("Comm1_DataReceived", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Form, new object[] { Port, null });
                }
                catch (Exception e) {
                    error = e;
                }
            });
            Events.Stop();
            Write(characters);
            WaitUntil(() => Port.BytesToRead == characters.Length);
            Control.CheckForIllegalCrossThreadCalls = true;
            worker.Start();
            WaitUntil(() => !worker.IsAlive);
            Control.CheckForIllegalCrossThreadCalls = false;
            Events.Start();
            Assert.Null(error);
        }

        /// <summary>
        /// The next count bytes the program sends, with its message loop running meanwhile.
        /// </summary>
        public byte[] Read(int count) {
            List<byte> bytes = new List<byte>();
            WaitUntil(delegate {
                int b = Line.ReadByte(1);
                if (b >= 0) {
                    bytes.Add((byte)b);
                }
                return bytes.Count == count;
            });
            return bytes.ToArray();
        }

        /// <summary>
        /// An Intel HEX record with its checksum.
        /// </summary>
        public static string Record(int address, int type, params byte[] data) {
            byte sum = (byte)(data.Length + (address >> 8) + address + type);
            string record = string.Format(":{0:X2}{1:X4}{2:X2}", data.Length, address, type);
            foreach (byte b in data) {
                record += b.ToString("X2");
                sum += b;
            }
            return record + ((byte)-sum).ToString("X2");
        }

        public static string HexFile(string name, params string[] records) {
            File.WriteAllLines(name, records);
            return Path.GetFullPath(name);
        }

        public void Dispose() {
            Form.Dispose();
            Events.Dispose();
            if (Line != null) {
                Line.Dispose();
            }
            Registry.CurrentUser.DeleteSubKeyTree(Key, false);
        }
    }
}
