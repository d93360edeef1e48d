/*
 * Test helpers that start LauncherForm from a launcher.json written into the test output folder
 * and then drive it through its private members by reflection. Start only writes the file and
 * shows the form; StartIdle also pumps the message loop until the form's first update attempt has
 * settled. PumpUntil runs Application.DoEvents, so the form's UI-thread work happens on the test
 * thread between checks. Test parallelization is turned off for the assembly because every test
 * shares this folder, its launcher.json and the folders the launcher writes.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EclipseLauncher.Tests
{
    // Makes LauncherForm as AppHost.Main does, in the test's root folder, and lets its events run.
    internal static class LauncherHarness
    {
        /// <summary>
        /// The test output folder, where launcher.json, the System folder and the Game folder all
        /// live.
        /// </summary>
        public static readonly string Root = AppDomain.CurrentDomain.BaseDirectory;

        public static LauncherForm Start(object launcherJson)
        {
            // Serializing an anonymous object writes only the properties a test names.
            File.WriteAllText(Path.Combine(Root, "launcher.json"), new JavaScriptSerializer().Serialize(launcherJson));
            LauncherForm form = new LauncherForm();
            form.Show();
            return form;
        }

        public static LauncherForm StartIdle(object launcherJson)
        {
            LauncherForm form = Start(launcherJson);
            // Fails the test with "timed out" if the form is not idle within 30 seconds.
            PumpUntil(() => Idle(form), 30);
            return form;
        }

        public static void Click(LauncherForm form, int x, int y)
        {
            // Calls the private click handler directly with a single left click at client
            // coordinates, so no real mouse input is needed.
            Call(form, "HandleLauncherClick", form, new MouseEventArgs(MouseButtons.Left, 1, x, y, 0));
        }

        public static void PumpUntil(Func<bool> done, int seconds)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            while (!done() && DateTime.UtcNow < end)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            // Checked once more after the loop, so a timeout fails the test and does not pass
            // silently.
            Assert.True(done(), "timed out");
        }

        public static string Status(LauncherForm form)
        {
            return Field<Label>(form, "_statusLabel").Text;
        }

        public static bool Idle(LauncherForm form)
        {
            // Idle means the update button is enabled again and the status is anything but "Ready
            // to play".
            return Field<Control>(form, "_updateButton").Enabled && Status(form) != "Ready to play";
        }

        public static T Field<T>(object target, string name)
        {
            // Looks only at non-public instance fields declared on the object's runtime type.
            return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
        }

        public static void Call(object target, string name, params object[] args)
        {
            try
            {
                target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, args);
            }
            catch (TargetInvocationException ex)
            {
                // Rethrows the inner exception, so tests can catch the exception type the private
                // method itself threw.
                throw ex.InnerException;
            }
        }
    }
}
