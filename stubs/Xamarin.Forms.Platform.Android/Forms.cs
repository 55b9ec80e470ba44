// Stand-in for Xamarin.Forms.Platform.Android: Forms.Init, which joins the Forms core to the (stand-in) device:
// platform services on the one UI thread, renderer/dependency registration, system resources and the
// Application.Properties store in the app's personal folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

[assembly: Xamarin.Forms.Dependency(typeof(ResourcesProvider))]
[assembly: Xamarin.Forms.Dependency(typeof(Deserializer))]

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static Context Context { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            Context = activity;
            // The app's personal (files) folder exists on a phone from installation on.
            Environment.GetFolderPath(Environment.SpecialFolder.Personal, Environment.SpecialFolderOption.Create);
            LoadReferences(activity?.GetType().Assembly ?? Assembly.GetCallingAssembly());
            if (IsInitialized)
            {
                return;
            }
            Device.PlatformServices = new AndroidPlatformServices();
            Device.Info = new AndroidDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            Device.SetFlags(new List<string>());
            Registrar.RegisterAll(new[] { typeof(ExportRendererAttribute), typeof(ExportCellAttribute) });
            IsInitialized = true;
        }

        // The app's assemblies are in the package; load them so DependencyService and the renderer registry see them.
        static void LoadReferences(Assembly root)
        {
            var seen = new HashSet<string>(AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetName().Name));
            var todo = new Stack<Assembly>(new[] { root });
            while (todo.Count > 0)
            {
                foreach (var name in todo.Pop().GetReferencedAssemblies())
                {
                    if (seen.Add(name.Name))
                    {
                        try
                        {
                            todo.Push(Assembly.Load(name));
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }
        }
    }
}
