/*
 * Reads resources embedded in the same assembly as ResourceHelper, looked up by full manifest
 * name, and returns them as a byte array, a string or an in-memory stream. Each method opens the
 * manifest stream and disposes it before it returns, so callers never hold the resource stream
 * itself.
 */
using System.IO;
using System.Reflection;


namespace MelreLin

{
    public static class ResourceHelper 
    {
        /// <summary>
        /// Returns a data buffer from an embedded resource
        /// </summary>
        /// <param name="name">Full manifest name of the resource.</param>
        public static byte[] GetResourceData(string name) 
        {
            using (Stream stream  = typeof(ResourceHelper).Assembly.GetManifestResourceStream(name)) 
            {           
                // The buffer is sized from the stream's Length, so the whole resource is read into
                // one allocation.
                byte[] data = new byte[stream.Length];
                stream.Read(data,0,data.Length);
                return data;
            }         	
        }

        /// <summary>
        /// Similar but returns a text-based resource as a string
        /// </summary>
        /// <param name="name">Full manifest name of the resource.</param>
        public static string GetResourceString(string name) 
        {
            using (Stream stream  = typeof(ResourceHelper).Assembly.GetManifestResourceStream(name)) 
            {           
                // The reader is read to the end in one call, and disposing the outer stream ends
                // its use.
                TextReader tr = new StreamReader(stream);
                return tr.ReadToEnd();
            }         	
        }

        public static Stream GetResourceStream(string name) 
        {
            using (Stream s = typeof(ResourceHelper).Assembly.GetManifestResourceStream(name))
            {
                byte[] buffer = new byte[s.Length];
                s.Read(buffer, 0, buffer.Length);
                // The bytes are copied into a MemoryStream so the returned stream stays usable
                // after the using block disposes the resource stream.
                return new MemoryStream(buffer);
            }
        }
    }
}    
