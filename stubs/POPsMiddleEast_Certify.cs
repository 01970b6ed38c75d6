// Stand-in for the maker's activation (licence) library: it never finds an activation.
using System;
using System.Data;

namespace POPsMiddleEast_Certify.Helper
{
    public enum RegType { POS, AssemblerClient }

    public class RegInfo
    {
        public RegType Type { get; set; }
        public string Product_Key { get; set; }
    }

    public static class ActiviationHelper
    {
        public static void Init(string postype, Func<string, DataTable> select, Func<string, int> exec)
        {
        }

        public static RegInfo GetInfo() => null;
    }
}
