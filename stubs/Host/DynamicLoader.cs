// Stand-in for the host program: loads plug-ins of type T from the Subfolders beside the host start.
using System.Reflection;

namespace Common.DynamicLoader
{
    public abstract class DynamicLoader<T> where T : class
    {
        protected readonly object m_lock = new object();
        protected Dictionary<string, T> m_interfaces;

        protected abstract string[] Subfolders { get; }
        protected abstract string GetInterfaceKey(T item);

        public T[] Interfaces { get { LoadInterfaces(); lock (m_lock) return m_interfaces.Values.ToArray(); } }
        public string[] Keys { get { LoadInterfaces(); lock (m_lock) return m_interfaces.Keys.ToArray(); } }

        /// <summary>Creates one instance of every public concrete T found in the subfolders' assemblies.</summary>
        protected void LoadInterfaces()
        {
            lock (m_lock)
            {
                if (m_interfaces != null) return;
                m_interfaces = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
                foreach (var sub in Subfolders)
                {
                    var dir = Path.Combine(AppContext.BaseDirectory, sub);
                    if (!Directory.Exists(dir)) continue;
                    foreach (var file in Directory.GetFiles(dir, "*.dll"))
                    {
                        Type[] types;
                        try { types = Assembly.LoadFrom(file).GetExportedTypes(); }
                        catch (Exception) { continue; }
                        foreach (var t in types.Where(t => typeof(T).IsAssignableFrom(t) && !t.IsAbstract && !t.IsInterface))
                        {
                            var item = (T)(t.GetConstructor(Type.EmptyTypes) != null
                                ? Activator.CreateInstance(t)
                                : Activator.CreateInstance(t, new Dictionary<string, string>()));
                            m_interfaces[GetInterfaceKey(item)] = item;
                        }
                    }
                }
            }
        }
    }
}

namespace Common.DynamicLoader.Interface
{
    /// <summary>A plug-in that encrypts and decrypts short texts with a salt.</summary>
    public interface ISimpleEncryption
    {
        string DynamicId { get; }
        string Encrypt(string plainText, string salt);
        string Decrypt(string encryptedText, string salt);
    }
}
