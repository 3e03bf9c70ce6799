// A stand-in for Visual Studio, not Visual Studio: it serves the part of the automation model (EnvDTE) that the
// add-in calls, on a solution that is a folder, and does the host's part in loading the add-in and running its command.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using EnvDTE;
using EnvDTE80;
using Extensibility;

namespace VsHost
{
	// Lets a plain class stand for an EnvDTE interface: a call goes to the member of the same name, a field serving get_X and set_X.
	public class Proxy : DispatchProxy
	{
		object target;

		public static object Of(Type type, object target)
		{
			object proxy = typeof(DispatchProxy).GetMethod("Create").MakeGenericMethod(type, typeof(Proxy)).Invoke(null, null);
			((Proxy)proxy).target = target;
			return proxy;
		}

		/// <summary>
		/// A member with no same-named method or field on the target throws NotSupportedException
		/// here, whereas Visual Studio implements the whole interface.
		/// </summary>
		protected override object Invoke(MethodInfo method, object[] args)
		{
			string name = method.Name;
			MethodInfo m = target.GetType().GetMethod(name);
			FieldInfo f = name.Length > 4 ? target.GetType().GetField(name.Substring(4)) : null;
			object r = null;
			if(m != null)
			{
				try
				{
					r = m.Invoke(target, args);
				}
				catch(TargetInvocationException ex)
				{
					throw ex.InnerException;
				}
			}
			else if(f != null && name.StartsWith("get_"))
				r = f.GetValue(target);
			else if(f != null && name.StartsWith("set_"))
				f.SetValue(target, args[0]);
			else
				throw new NotSupportedException(method.DeclaringType.Name + "." + name);
			return r == null || !method.ReturnType.IsInterface || method.ReturnType.IsInstanceOfType(r) ? r : Of(method.ReturnType, r);
		}
	}

	// Solution, ProjectItems and CodeElements
	public class Items : List<object>
	{
		public Items(IEnumerable<object> items) : base(items)
		{
		}

		/// <summary>
		/// Only a 1-based integer index works here; Visual Studio's ProjectItems.Item and
		/// CodeElements.Item also accept a name, which this cast rejects.
		/// </summary>
		public object Item(object index) => this[(int)index - 1];
	}

	// Project or ProjectItem: a folder or a file
	public class Node
	{
		public string Name;
		public Items ProjectItems;
		public Element FileCodeModel;
		string path;

		public Node(string path)
		{
			this.path = path;
			Name = Path.GetFileName(path);
			if(Directory.Exists(path))
				ProjectItems = new Items(Directory.GetFileSystemEntries(path).OrderBy(p => p).Select(p => new Node(p)));
			else
				FileCodeModel = Element.Read(File.ReadAllText(path));
		}

		public Doc Open(string viewKind) => Host.Vs.Docs.ContainsKey(path) ? Host.Vs.Docs[path] : new Doc(path);
		public bool get_IsOpen(string viewKind) => Host.Vs.Docs.ContainsKey(path);
	}

	// FileCodeModel or CodeElement
	public class Element
	{
		public string Name;
		public vsCMElement Kind;
		public Items Children = new Items(new object[0]);
		public Items CodeElements => Children;

		// Each class belongs to the namespace before it, C# or VB alike.
		public static Element Read(string code)
		{
			// Only namespace and class names are found, by pattern, so classes get no members and
			// namespaces no nesting, unlike Visual Studio's code model, which also lists methods
			// and other members.
			Element top = new Element(), ns = top;
			foreach(Match m in Regex.Matches(code, @"\b([Nn]amespace|[Cc]lass)[ \t]+([\w.]+)"))
			{
				bool isNamespace = m.Groups[1].Value.EndsWith("amespace");
				Element e = new Element { Name = m.Groups[2].Value, Kind = isNamespace ? vsCMElement.vsCMElementNamespace : vsCMElement.vsCMElementClass };
				(isNamespace ? top : ns).Children.Add(e);
				if(isNamespace)
					ns = e;
			}
			return top;
		}
	}

	// Window, Document and TextSelection of one open file
	public class Doc
	{
		public string Name, All;
		public int Anchor, Active;
		public bool Visible;
		string path;

		public Doc(string path)
		{
			this.path = path;
			Host.Vs.Docs[path] = this;
			Name = Path.GetFileName(path);
			All = File.ReadAllText(path).Replace("\r\n", "\n");
		}

		public object Selection => Proxy.Of(typeof(TextSelection), this);
		public string Text => All.Substring(Math.Min(Anchor, Active), Math.Abs(Active - Anchor));
		public Point TopPoint => new Point(All, Math.Min(Anchor, Active));
		public Point BottomPoint => new Point(All, Math.Max(Anchor, Active));
		public void Activate() => Host.Vs.ActiveDocument = this;

		/// <summary>
		/// The save argument is ignored and nothing is written, whereas Visual Studio's
		/// Document.Close saves when asked to.
		/// </summary>
		public void Close(object save) => Host.Vs.Docs.Remove(path);
	}

	// VirtualPoint or EditPoint
	public class Point
	{
		string text;
		int o;

		public Point(string text, int offset)
		{
			this.text = text;
			o = offset;
		}

		int Start(int p) => p == 0 ? 0 : text.LastIndexOf('\n', p - 1) + 1;
		int End(int p) => text.IndexOf('\n', p) < 0 ? text.Length : text.IndexOf('\n', p);
		// 0 blank, 1 letter, digit or underscore, 2 any other
		static int Kind(char c) => char.IsWhiteSpace(c) ? 0 : char.IsLetterOrDigit(c) || c == '_' ? 1 : 2;
		public bool AtStartOfLine => o == Start(o);
		public bool AtEndOfLine => o == End(o);
		public bool AtStartOfDocument => o == 0;
		public bool AtEndOfDocument => o == text.Length;
		public int AbsoluteCharOffset => o + 1;
		public Point CreateEditPoint() => new Point(text, o);

		public string GetText(object point)
		{
			int p = ((EditPoint)point).AbsoluteCharOffset - 1;
			return text.Substring(Math.Min(o, p), Math.Abs(o - p));
		}

		public void WordRight(int count)
		{
			for(int e = End(o); count-- > 0 && o < e;)
			{
				int k = Kind(text[o]);
				while(k > 0 && o < e && Kind(text[o]) == k)
					o++;
				while(o < e && Kind(text[o]) == 0)
					o++;
			}
		}

		public void WordLeft(int count)
		{
			for(int s = Start(o); count-- > 0 && o > s;)
			{
				while(o > s && Kind(text[o - 1]) == 0)
					o--;
				int k = o > s ? Kind(text[o - 1]) : 0;
				while(k > 0 && o > s && Kind(text[o - 1]) == k)
					o--;
			}
		}

		public void LineUp(int count)
		{
			while(count-- > 0 && Start(o) > 0)
				o = Math.Min(Start(Start(o) - 1) + o - Start(o), Start(o) - 1);
		}

		public void LineDown(int count)
		{
			while(count-- > 0 && End(o) < text.Length)
				o = Math.Min(End(o) + 1 + o - Start(o), End(End(o) + 1));
		}
	}

	public class Finder
	{
		public string FindWhat;
		public bool MatchCase, MatchWholeWord;
		public object Target, MatchInHiddenText, PatternSyntax, Action;

		public vsFindResult Execute()
		{
			// Target, PatternSyntax, Action and MatchInHiddenText are ignored here, whereas Visual
			// Studio's Find honors them.
			Doc d = Host.Vs.ActiveDocument;
			string pattern = string.Format(MatchWholeWord ? @"(?<!\w){0}(?!\w)" : "{0}", Regex.Escape(FindWhat));
			Match m = Regex.Match(d.All, pattern, MatchCase ? RegexOptions.None : RegexOptions.IgnoreCase);
			if(!m.Success)
				return vsFindResult.vsFindResultNotFound;
			d.Anchor = m.Index;
			d.Active = m.Index + m.Length;
			return vsFindResult.vsFindResultFound;
		}
	}

	public class AddInEntry
	{
		public string ProgID;
		public object Object;
	}

	// DTE2 and Commands2
	public class Host
	{
		public static Host Vs;
		public Doc ActiveDocument;
		public Items Solution;
		public Finder Find = new Finder();
		public Dictionary<string, Doc> Docs = new Dictionary<string, Doc>();
		public object Commands;
		Dictionary<string, object> commands = new Dictionary<string, object>();

		public void AddNamedCommand2(AddIn addIn, string name, string buttonText, string tooltip, bool msoButton, object bitmap, object[] contextGUIDs, int status, int style, vsCommandControlType controlType)
			=> commands[addIn.ProgID + "." + name] = addIn.Object;

		public void ExecuteCommand(string name, string args)
		{
			vsCommandStatus status = 0;
			object text = null, varIn = null, varOut = null;
			bool handled = false;
			IDTCommandTarget target = commands.ContainsKey(name) ? (IDTCommandTarget)commands[name] : null;
			target?.QueryStatus(name, vsCommandStatusTextWanted.vsCommandStatusTextWantedNone, ref status, ref text);
			// A disabled or unknown command raises ArgumentException here; Visual Studio reports
			// it as a COMException.
			if((status & vsCommandStatus.vsCommandStatusEnabled) == 0)
				throw new ArgumentException("Command not available: " + name);
			target.Exec(name, vsCommandExecOption.vsCommandExecOptionDoDefault, ref varIn, ref varOut, ref handled);
		}

		// <solution folder> <file in it> <line> <column> [<length to select>]
		public static void Main(string[] args)
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			XElement addInFile = XElement.Load(Path.Combine(dir, "MyTextSelection.AddIn"));
			Func<string, string> value = n => addInFile.Descendants().First(e => e.Name.LocalName == n).Value;
			object connect = Assembly.LoadFrom(Path.Combine(dir, value("Assembly"))).CreateInstance(value("FullClassName"));
			Vs = new Host { Solution = new Node(args[0]).ProjectItems };
			Vs.Commands = Proxy.Of(typeof(Commands2), Vs);
			DTE2 dte = (DTE2)Proxy.Of(typeof(DTE2), Vs);
			Array custom = new object[0];
			((IDTExtensibility2)connect).OnConnection(dte, ext_ConnectMode.ext_cm_UISetup, Proxy.Of(typeof(AddIn), new AddInEntry { ProgID = value("FullClassName"), Object = connect }), ref custom);

			Doc d = new Doc(Path.Combine(args[0], args[1]));
			for(int line = int.Parse(args[2]); line > 1; line--)
				d.Anchor = d.All.IndexOf('\n', d.Anchor) + 1;
			d.Anchor += int.Parse(args[3]) - 1;
			d.Active = d.Anchor + (args.Length > 4 ? int.Parse(args[4]) : 0);
			d.Activate();
			dte.ExecuteCommand("MyTextSelection.Connect.MyTextSelection");
			d = Vs.ActiveDocument;
			Console.WriteLine($"{d.Name}({d.All.Take(d.Active).Count(c => c == '\n') + 1}): {d.Text}");
		}
	}
}
