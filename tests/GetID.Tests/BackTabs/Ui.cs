/*
 * Lets tests act on the Back forms without a user. Field and Call reach private fields and event
 * handlers by reflection. Staff talks to the AcsServer as its service administrator. Answering
 * runs an action on the test thread while a background thread polls the open forms every 100 ms,
 * recording message box texts and answering matching windows on their own UI thread. Messages is
 * Answering with MessageBoxForm as the match and closing as the answer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using LormeDor.iiko.Back.Plugins.Biometric.Settings;
using Newtonsoft.Json;

namespace GetID.Tests.BackTabs
{
    /// <summary>What a user does on the Back forms: fills private fields, clicks handlers, answers the windows they open.</summary>
    static class Ui
    {
        const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

        /// <summary>
        /// Only instance non-public fields of the owner's runtime type are looked up; if the name
        /// is not found, GetField gives null and the call throws.
        /// </summary>
        public static T Field<T>(object owner, string name) => (T)owner.GetType().GetField(name, Private).GetValue(owner);

        /// <summary>
        /// Handlers are called with a null sender and EventArgs.Empty, so only handlers taking
        /// those two arguments can be used.
        /// </summary>
        public static void Call(object owner, string handler) =>
            owner.GetType().GetMethod(handler, Private).Invoke(owner, new object[] { null, EventArgs.Empty });

        /// <summary>Texts of the message boxes shown while the action runs, each answered with OK.</summary>
        public static List<string> Messages(Action action) => Answering(f => f.GetType().Name == "MessageBoxForm", f => f.Close(), action);

        /// <summary>Runs the action while a watcher answers each open window that matches; gives the message boxes' texts.</summary>
        public static List<string> Answering(Func<Form, bool> match, Action<Form> answer, Action action)
        {
            var texts = new List<string>();
            // Each form is answered at most once; without this set, later polls would queue more
            // BeginInvoke calls while the first is still pending.
            var answered = new HashSet<Form>();
            var done = false;
            var watcher = new Thread(() =>
            {
                while (!Volatile.Read(ref done))
                {
                    Thread.Sleep(100);
                    foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Forms not yet visible are passed over and looked at again on later
                        // polls.
                        if (answered.Contains(form) || !form.Visible)
                            continue;
                        if (form.GetType().Name == "MessageBoxForm")
                        {
                            // The text is read here, before the form is closed, from its private
                            // msgbox_text field.
                            lock (texts)
                                texts.Add((string)form.GetType().GetField("msgbox_text", Private).GetValue(form));
                        }
                        // A message box is closed even when the match is aimed at another window,
                        // so an unexpected message cannot block the action.
                        if (!match(form) && form.GetType().Name != "MessageBoxForm")
                            continue;
                        answered.Add(form);
                        // BeginInvoke runs the answer on the form's own thread rather than the
                        // watcher's; the match is checked again there to choose between the answer
                        // and a plain close.
                        form.BeginInvoke((Action)(() => { if (match(form)) answer(form); else form.Close(); }));
                    }
                }
            }) { IsBackground = true };
            watcher.Start();
            try
            {
                action();
            }
            finally
            {
                // Setting done in finally stops the watcher even if the action throws, and Join
                // waits for its last poll so texts is complete before it is returned.
                Volatile.Write(ref done, true);
                watcher.Join();
            }
            return texts;
        }

        /// <summary>A staff call to the AcsServer, as its administrator sets up accounts.</summary>
        public static T Staff<T>(string method, string path, object body)
        {
            using (var web = new WebClient())
            {
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                // Each call first gets a token for the service-admin account from token/ and sends
                // its access value as a bearer token.
                var tokens = JsonConvert.DeserializeObject<Dictionary<string, string>>(web.UploadString(new Uri(SettingsLoader.Instance.ServerAddress, "token/"),
                    JsonConvert.SerializeObject(new { username = "service-admin", password = "<PASSWORD>" })));
                web.Headers[HttpRequestHeader.Authorization] = "Bearer " + tokens["access"];
                web.Headers[HttpRequestHeader.ContentType] = "application/json";
                var uri = new Uri(SettingsLoader.Instance.ServerAddress, path);
                // GET downloads with no body; any other method sends the body as JSON; the answer
                // is deserialized into T.
                var answer = method == "GET" ? web.DownloadString(uri) : web.UploadString(uri, method, JsonConvert.SerializeObject(body));
                return JsonConvert.DeserializeObject<T>(answer);
            }
        }
    }
}
