using System.IO;
using System.Reflection;

namespace GarvaNia.Util.Helpers
{
    public static class Resource
    {
        /// <summary>
        /// The bytes of an embedded resource, or null when the assembly has none of that name.
        /// </summary>
        public static byte[] Extract(Assembly assembly, string name)
        {
            using (var stream = assembly.GetManifestResourceStream(name))
            {
                if (stream is null)
                {
                    return null;
                }

                var output = new MemoryStream();
                stream.CopyTo(output);
                return output.ToArray();
            }
        }
    }
}
