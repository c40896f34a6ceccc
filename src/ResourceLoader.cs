/*
 * Reads files embedded in this assembly as manifest resources. The resource name is the given name
 * prefixed with "SelviVik.", and the content is returned as a bitmap or as a byte array.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;

namespace SelviVik
{
    internal static class ResourceLoader
    {
        private static Assembly asm = typeof(ResourceLoader).Assembly;

        public static Bitmap Load(string res)
        {
            using (Stream s = asm.GetManifestResourceStream("SelviVik." + res))
            {
                // Any missing name fails here with the resource name in the message.
                if (s == null) throw new Exception("missing resource: " + res);
                // 位图依赖原始流，流关闭后复制一份独立的位图返回
                using (var b = new Bitmap(s))
                    return new Bitmap(b);
            }
        }

        public static byte[] Bytes(string res)
        {
            using (Stream s = asm.GetManifestResourceStream("SelviVik." + res))
            {
                using (var ms = new MemoryStream())
                {
                    // The whole resource is buffered in memory and returned as a new array.
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
        }
    }
}
