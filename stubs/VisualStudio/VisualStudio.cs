// Stand-in for Visual Studio 2005's automation server (ProgID VisualStudio.DTE.8.0), for running
// the installer where there is no Visual Studio and no COM. It answers only the calls that
// Program.cs makes, and keeps the toolbox in the text file that the environment variable
// VSTOOLBOX names: a line per tab holding its name, and a line per item, tab<TAB>name<TAB>data.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Activation;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

using EnvDTE;

namespace VisualStudio
{
    /// <summary>
    /// The type that VSDTE names. Creating it hands out a proxy for the environment instead.
    /// </summary>
    [Host]
    public class DTE : ContextBoundObject
    {
    }

    class HostAttribute : ProxyAttribute
    {
        public override MarshalByRefObject CreateInstance(Type serverType)
        {
            return (MarshalByRefObject)Stand.Wrap(new Studio());
        }
    }

    /// <summary>
    /// A proxy that casts to any EnvDTE interface and forwards each call, by its name, to a plain
    /// object below (a property getter arrives as get_Name).
    /// </summary>
    class Stand : RealProxy, IRemotingTypeInfo
    {
        private object target;

        Stand(object target) : base(typeof(MarshalByRefObject))
        {
            this.target = target;
        }

        public static object Wrap(object target)
        {
            return new Stand(target).GetTransparentProxy();
        }

        public string TypeName { get; set; }

        public bool CanCastTo(Type fromType, object o)
        {
            return true;
        }

        public override IMessage Invoke(IMessage msg)
        {
            if (msg is IConstructionCallMessage)
            {
                return new ConstructionResponse(null, null);
            }
            IMethodCallMessage call = (IMethodCallMessage)msg;
            try
            {
                object result = target.GetType().GetMethod(call.MethodName).Invoke(target, call.Args);
                return new ReturnMessage(result, null, 0, null, call);
            }
            catch (TargetInvocationException e)
            {
                return new ReturnMessage(e.InnerException, call);
            }
        }
    }

    /// <summary>
    /// The environment, its solution and its windows, of which only the toolbox is there.
    /// </summary>
    class Studio
    {
        public int LocaleID
        {
            get { return 1033; }
        }

        public object Solution
        {
            get { return Stand.Wrap(new Solution()); }
        }

        public object Windows
        {
            get { return Stand.Wrap(this); }
        }

        public object Item(object index)
        {
            if (!Constants.vsWindowKindToolbox.Equals(index as string, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("No window of this kind: " + index);
            }
            return Stand.Wrap(new ToolboxWindow());
        }
    }

    class Solution
    {
        public string GetProjectTemplate(string templateName, string language)
        {
            return Path.Combine(language, templateName);
        }

        public object AddFromTemplate(string fileName, string destination, string projectName, bool exclusive)
        {
            return null;
        }

        public void Close(bool saveFirst)
        {
        }
    }

    class ToolboxWindow
    {
        public object Object
        {
            get { return Stand.Wrap(this); }
        }

        public object ToolBoxTabs
        {
            get { return Stand.Wrap(new Tabs()); }
        }
    }

    /// <summary>
    /// The toolbox file's lines, read at each call and written by the calls that change them.
    /// </summary>
    static class Toolbox
    {
        static string FileName
        {
            get { return Environment.GetEnvironmentVariable("VSTOOLBOX"); }
        }

        public static List<string> Read()
        {
            return File.Exists(FileName) ? new List<string>(File.ReadAllLines(FileName)) : new List<string>();
        }

        public static void Write(List<string> lines)
        {
            File.WriteAllLines(FileName, lines);
        }
    }

    class Tabs
    {
        public object Item(object index)
        {
            if (!Toolbox.Read().Contains((string)index))
            {
                throw new ArgumentException("No toolbox tab named " + index);
            }
            return Stand.Wrap(new Tab((string)index));
        }

        public object Add(string name)
        {
            List<string> lines = Toolbox.Read();
            lines.Add(name);
            Toolbox.Write(lines);
            return Stand.Wrap(new Tab(name));
        }
    }

    class Tab
    {
        private string name;

        public Tab(string name)
        {
            this.name = name;
        }

        public void Activate()
        {
        }

        public object ToolBoxItems
        {
            get { return Stand.Wrap(this); }
        }

        public IEnumerator GetEnumerator()
        {
            List<object> items = new List<object>();
            foreach (string line in Toolbox.Read())
            {
                if (line.StartsWith(name + "\t"))
                {
                    items.Add(Stand.Wrap(new Item(line)));
                }
            }
            return items.GetEnumerator();
        }

        public object Add(string itemName, object data, vsToolBoxItemFormat format)
        {
            string line = name + "\t" + itemName + "\t" + data;
            List<string> lines = Toolbox.Read();
            lines.Add(line);
            Toolbox.Write(lines);
            return Stand.Wrap(new Item(line));
        }
    }

    class Item
    {
        private string line;

        public Item(string line)
        {
            this.line = line;
        }

        public string Name
        {
            get { return line.Split('\t')[1]; }
        }

        public void Delete()
        {
            List<string> lines = Toolbox.Read();
            lines.Remove(line);
            Toolbox.Write(lines);
        }
    }
}
