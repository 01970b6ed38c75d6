// Stand-in for the maker's ZENMETOR.Util library: POPs.ini's settings, the error log, culture and
// languages, and commands on the SQLite file [DB] FILE, all in the program's folder.
using System;
using System.Data;
using System.Globalization;
using System.IO;
using Mono.Data.Sqlite;

namespace ZENMETOR.Util
{
    public static class clsUtil
    {
        internal static string InFolder(string file) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);

        public static string readini(string section, string key)
        {
            string current = null;
            foreach (var line in File.ReadAllLines(InFolder("POPs.ini")))
            {
                if (line.StartsWith("[")) current = line.Trim('[', ']');
                else if (current == section && line.StartsWith(key + "=")) return line.Substring(key.Length + 1);
            }
            return "";
        }

        public static void writeerrlog(string text)
        {
            lock (typeof(clsUtil)) File.AppendAllText(InFolder("error.log"), $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}\t{text}\n");
        }

        public static void SetDomainCulture() => CultureInfo.DefaultThreadCurrentCulture = CultureInfo.CurrentCulture;

        public static void setempno(string no)
        {
        }
    }

    public static class clsConfig
    {
        public static string Lang, PrtLang;

        public static void initLang(string lang, string prtLang)
        {
            Lang = lang;
            PrtLang = prtLang;
        }

        public static string GetPostype() => clsUtil.readini("POS", "TYPE");
    }

    public static class clsDBProcess
    {
        static string Source => "Data Source=" + clsUtil.InFolder(clsUtil.readini("DB", "FILE"));

        public static DataTable DBSelect(string sql)
        {
            var table = new DataTable();
            new SqliteDataAdapter(sql, Source).Fill(table);
            return table;
        }

        public static int DBExec(string sql)
        {
            using (var connection = new SqliteConnection(Source))
            {
                connection.Open();
                return new SqliteCommand(sql, connection).ExecuteNonQuery();
            }
        }
    }
}
