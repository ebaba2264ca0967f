/*
 * Loads named DLLs from chosen directories when the runtime cannot find them by itself.
 * RegisterPath records a name-to-file mapping only when the file exists, and the first successful
 * registration hooks the app domain's AssemblyResolve event once. The handler then looks the
 * request up in that map and loads the recorded file, or returns null so other resolvers can try.
 */
using System.IO;
using System.Reflection;


public class AssemblyLocator
{
    bool _IsRegistered;
    /// <summary>
    /// Keyed by the name passed to RegisterPath; registering the same name again replaces the
    /// earlier path.
    /// </summary>
    readonly System.Collections.Generic.Dictionary<string, string> _AvailableAssemblies = new System.Collections.Generic.Dictionary<string, string>();

    public AssemblyLocator()
    {
    }

    public void RegisterPath(string name, System.Reflection.Assembly ownerAssembly)
    {
        // A null assembly or one without a Location is skipped.
        if (ownerAssembly?.Location == null)
            return;
        RegisterPath(name, System.IO.Path.GetDirectoryName(ownerAssembly.Location));
    }

    public void RegisterPath(string name, string path)
    {
        if(path == null)
            return;
        var dll = System.IO.Path.Combine(path, name + ".dll");
        if(System.IO.File.Exists(dll))
        {
            _AvailableAssemblies[name] = dll;
            // The flag keeps the handler from being subscribed more than once, however many names
            // are registered.
            if(!_IsRegistered)
            {
                System.AppDomain.CurrentDomain.AssemblyResolve += CurrentDomain_AssemblyResolve;
                _IsRegistered = true;
            }
        }
    }

    //Currently can only handle assemblies with oversimplified names.
    private Assembly CurrentDomain_AssemblyResolve(object sender, System.ResolveEventArgs args)
    {
        // Only the simple name taken from args.Name is used as the key, so the version, culture
        // and public key of the request play no part in the match.
        var simpleName = StringTools.SubstringBeforeFirst(args.Name, ',', null);
        if(simpleName != null && _AvailableAssemblies.TryGetValue(simpleName, out var path))
            return Assembly.LoadFrom(path);
        return null;
    }
}
