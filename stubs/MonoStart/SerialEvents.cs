// Stand-in for a part of the runtime that Mono lacks (not part of ATmegaBoot): Mono never raises
// SerialPort.DataReceived. While a serial port of an open form is open and has bytes to read, a
// Windows Forms timer invokes Mono's internal SerialPort.OnDataReceived on it, so the handlers
// added to the event run as .NET's serial thread would run them (here on the UI thread).
using System;
using System.Collections;
using System.IO.Ports;
using System.Reflection;
using System.Windows.Forms;

namespace MonoStart {
    public static class SerialEvents {
        static readonly MethodInfo OnDataReceived = typeof(SerialPort).GetMethod("OnDataReceived",
            BindingFlags.Instance | BindingFlags.NonPublic, null, new Type[] { typeof(SerialDataReceivedEventArgs) }, null);
        static readonly object[] Chars = { Activator.CreateInstance(typeof(SerialDataReceivedEventArgs),
            BindingFlags.Instance | BindingFlags.NonPublic, null, new object[] { SerialData.Chars }, null) };

        /// <summary>
        /// Starts the timer on the calling thread; it runs while that thread's message loop does.
        /// </summary>
        public static Timer Start() {
            Timer timer = new Timer();
            timer.Interval = 10;
            timer.Tick += delegate {
                foreach (Form form in new ArrayList(Application.OpenForms)) {
                    foreach (FieldInfo field in form.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic)) {
                        if (field.FieldType != typeof(SerialPort)) {
                            continue;
                        }
                        SerialPort port = (SerialPort)field.GetValue(form);
                        if (port != null && port.IsOpen && port.BytesToRead > 0) {
                            OnDataReceived.Invoke(port, Chars);
                        }
                    }
                }
            };
            timer.Start();
            return timer;
        }

        /// <summary>
        /// Runs ATmegaBoot's own entry point with the timer started.
        /// </summary>
        [STAThread]
        static void Main() {
            Start();
            typeof(ATmega.ATmegaBoot).Assembly.EntryPoint.Invoke(null, null);
        }
    }
}
