// Stand-in for the host panel's plug-in SDK (ModuleShared), which can't be had here:
// only what the module and the example use; the types that nothing calls into stay empty.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace ModuleShared
{
    public interface ILogger { }
    public interface IConfigSerializer { }
    public interface IRunningTasksManager { }
    public interface IPluginMessagePusher { }
    public interface IFeatureManager { }
    public interface IHasReadableConsole { }
    public interface IHasSimpleUserList { }
    public interface IHasWriteableConsole { }
    public enum SupportedOS { }
    public class ActionResult { }
    public class RunningTask { }
    public class UserEventArgs : EventArgs { }
    public class SimpleUser { }
    public class SettingStore { }
    public class WebMethodsBase { }

    public interface IApplicationWrapper
    {
        string ApplicationName { get; }
    }

    public abstract class AppServerBase
    {
        protected AppServerBase(ILogger log)
        {
        }

        public abstract string ModuleAuthor { get; }
    }

    public abstract class AppModule
    {
        public abstract bool HasFrontendContent { get; }
        public abstract IEnumerable<SettingStore> SettingStores { get; }
        public abstract void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods);
        public abstract void PostInit();
    }

    public interface IUpdateInterval
    {
        void Tick(object sender, EventArgs e);
    }

    public interface IDataStoreProvider
    {
        void RegisterRecordType<T>();
        IEnumerable<T> Get<T>();
        void Add<T>(T record);
        void Update<T>(T record);
    }

    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T value)
        {
            Value = value;
        }

        public T Value { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class EnumDisplayNameAttribute : Attribute
    {
        public EnumDisplayNameAttribute(string displayName, string description, string tag)
        {
        }
    }

    public static class Extensions
    {
        // Raises the event for each subscriber in turn: one subscriber's exception does not stop the others.
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            foreach (EventHandler<T> subscriber in handler.GetInvocationList())
            {
                try
                {
                    subscriber(sender, args);
                }
                catch (Exception)
                {
                }
            }
        }

        public static T UnwrapTask<T>(this Task<T> task)
        {
            return task.GetAwaiter().GetResult();
        }

        public static string RegexReplace(this string input, string pattern, string replacement)
        {
            return Regex.Replace(input, pattern, replacement);
        }
    }
}
