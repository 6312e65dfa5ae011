/*
 * Static helpers for formatting a byte size, keeping a per-install customer id in a userInfo file,
 * posting rate-limited diagnostics, and slicing arrays. SendDiagnosticMessage calls
 * EnsureCustomer, so the id file is created on the first diagnostic if it does not exist yet.
 */
using System;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.Net;

namespace VShared
{
    public static class Util
    {
        /// <summary>
        /// An empty string means the id is not yet loaded; EnsureCustomer fills it.
        /// </summary>
        static string customerId = string.Empty;
        /// <summary>
        /// Evaluated on every use, so the environment variable, when set, replaces the default base
        /// URL.
        /// </summary>
        private static string diagnosticUrl => Environment.GetEnvironmentVariable("V_DIAGNOSTIC_URL") ?? "https://app.vendor.example";

        /// <summary>
        /// Divides by 1024 while the value is above 1024, at most three times, so GB is the largest
        /// unit. Example: 1536 becomes "1.50KB", but exactly 1024 stays "1024.00B" because the test
        /// is strict.
        /// </summary>
        public static string SizeToString(double size)
        {
            string suffix = "B";
            if (size > 1024)
            {
                suffix = "KB";
                size /= 1024;
            }

            if (size > 1024)
            {
                suffix = "MB";
                size /= 1024;
            }

            if (size > 1024)
            {
                suffix = "GB";
                size /= 1024;
            }

            return string.Format("{0:f2}" + suffix, size);
        }

        public static bool IsKnownCustomer()
        {
            return customerId != string.Empty || File.Exists("userInfo");
        }

        /// <summary>
        /// The id is stored in userInfo in the working directory. On any failure it stays empty, so
        /// the next call tries again.
        /// </summary>
        public static void EnsureCustomer()
        {
            if (customerId == string.Empty)
            {
                try
                {
                    if (File.Exists("userInfo"))
                    {
                        customerId = File.ReadAllText("userInfo");
                    }
                    else
                    {
                        customerId = Guid.NewGuid().ToString();
                        File.WriteAllText("userInfo", customerId);
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Couldn't determine unique user: " + ex.Message);
                }
            }
        }

        static string lastMessage;
        static int repeatCount = 0;

        /// <summary>
        /// A message repeated back to back is sent at most six times in a row. The first send sets
        /// repeatCount to 0 and each identical repeat adds one; once the count passes 5, repeats
        /// are dropped until a different message resets it.
        /// </summary>
        public static void SendDiagnosticMessage(string code, string message, bool synchronous = false)
        {
            if (message == lastMessage)
            {
                repeatCount++;
            }
            else
            {
                repeatCount = 0;
            }

            if (repeatCount > 5)
            {
                return;
            }

            lastMessage = message;
            EnsureCustomer();
            bool? onStartup = null;
            // Only START events check whether a V.lnk shortcut exists in the user's Startup
            // folder; if it does, " on startup" is appended to the text.
            if (code == "START")
            {
                try
                {
                    string link = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Startup), "V.lnk");
                    onStartup = File.Exists(link);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("couldn't check startup: " + ex.Message);
                }
            }

            using (WebClient client = new WebClient())
            {
                try
                {
                    NameValueCollection post = new NameValueCollection();
                    post.Add("appId", "1");
                    post.Add("eventType", code);
                    post.Add("runId", Process.GetCurrentProcess().Id.ToString());
                    post.Add("systemInfo", message + (onStartup.HasValue && onStartup.Value ? " on startup" : ""));
                    // The customer id is sent under the key message, while the caller's text goes
                    // under systemInfo and the process id under runId.
                    post.Add("message", customerId);

                    if (synchronous)
                    {
                        client.UploadValues(diagnosticUrl + "/rest/diagnostic", "POST", post);
                    }
                    else
                    {
                        client.UploadValuesAsync(new Uri(diagnosticUrl + "/rest/diagnostic"), "POST", post);
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Couldn't send diagnostic: " + e.Message);
                }
            }
        }
        /// <summary>
        /// Copies length elements starting at index into a new array; Array.Copy throws if that
        /// range runs past the end of data.
        /// </summary>
        public static T[] SubArray<T>(this T[] data, int index, int length)
        {
            T[] result = new T[length];
            Array.Copy(data, index, result, 0, length);
            return result;
        }
    }
}
