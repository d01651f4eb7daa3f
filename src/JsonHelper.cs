using System;
using System.Text;

namespace App
{
    public static class JsonHelper
    {
        public static string Encode(string value) => Convert.ToBase64String(Encoding.UTF8.GetBytes(value ?? ""));

        public static string Decode(string value) => Encoding.UTF8.GetString(Convert.FromBase64String(value));
    }
}
