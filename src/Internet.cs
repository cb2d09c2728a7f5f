/*
 * Resolves a fixed host name as a connectivity test and, when the lookup succeeds, shows a message
 * box with the running assembly's version.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

using System.Windows.Forms;
using System.Reflection;

namespace FoGa
{
    class Internet
    {
        public static string currentVersion = Assembly.GetExecutingAssembly().GetName().Version.ToString(2);
        private static  bool CheckForInternetConnection()
        {
           try
           {
              // Any lookup exception counts as offline; the returned entry is ignored.
              Dns.GetHostEntry("updates.example");
              return true;
           }
           catch (Exception)
           {
               return false;
           }
        }
        public static async Task CheckForUpdatesInBackgroundAsync()
        {
            if (CheckForInternetConnection())
            {               
                await Task.Run(() => 
                {
                    MessageBox.Show("Есть интернет. Текущая версия " + currentVersion);                   
                });
            }
        }
    }
}
