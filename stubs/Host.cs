// Stand-in for the host program: the OPC server that loads this driver (namespaces InSAT.MasterOpc.Common
// and InSAT.OPC). Only the members the driver uses, and the plain objects a host hands to a driver:
// element options with a property bag, an item callback and a history advise answer that keep what they
// are given, and services whose logger writes messages and frames to the console and keeps them.
using System;
using System.Collections.Generic;

namespace InSAT.OPC
{
	public enum OpcQuality
	{
		Good = 0xC0,
		NotConnected = 0x08,
		ConfigError = 0x04,
		SensorFailure = 0x10,
		OutOfService = 0x1C
	}

	public class OpcValue
	{
		public OpcValue(object value, OpcQuality quality, DateTime time)
		{
			Value = value;
			Quality = quality;
			Time = time;
		}

		public object Value { get; private set; }
		public OpcQuality Quality { get; private set; }
		public DateTime Time { get; private set; }

		public override string ToString()
		{
			return Value + " " + Quality + " " + Time.ToString("o");
		}
	}
}

namespace InSAT.MasterOpc.Common
{
	using InSAT.OPC;

	public enum FrameKind { Tx, Rx }

	public interface ILogger
	{
		void AddMessage(string message);
		void AddFrame(byte[] frame, FrameKind kind, string source);
	}

	public interface IServices
	{
		ILogger Logger { get; }
	}

	public interface IProperty
	{
		object Value { get; }
	}

	public interface IPropertyCollection
	{
		// Null when the property is absent.
		IProperty Find(string name);
	}

	public interface IElementContext
	{
		string ConfigurationName { get; }
	}

	public interface IOptions
	{
		string Kind { get; }
		IPropertyCollection Properties { get; }
	}

	public interface IElementOptions : IOptions
	{
		IElementContext Context { get; }
	}

	public interface IItemCallback
	{
		void OnData(OpcValue value);
		TimeSpan SubscribePeriod { get; }
	}

	public interface IWriteAnswer { void OnWrite(int hresult); }
	public interface IReadAnswer { void OnRead(OpcValue value); }

	public interface IHistorianReadAnswer
	{
		void OnRead(OpcValue[] values, bool moreData);
		void OnRead(int hresult);
	}

	public interface IHistoricAdviseAnswer { void OnRead(OpcValue[] values); }
	public interface IHistoricAdvising { void Cancel(); }

	public interface IDriverElement
	{
		IDriverElement AddChild(IElementOptions options, IItemCallback callback);
		void RemoveChild(IDriverElement element);
	}

	public interface IStartableElement
	{
		void Start();
		void Stop();
	}

	public interface IUIElement
	{
		bool IsEnable(string methodName);
		void Execute(string methodName);
	}

	public interface IDynamicGroupElement
	{
		string ChildElementsDescription { get; }
		long ChangeTick { get; }
	}

	public interface IRuntimeElement
	{
		void OnChange();
		void Write(object value, IWriteAnswer answer);
		void Read(IReadAnswer answer);
	}

	public interface IHistoricRuntimeElement
	{
		void Read(DateTime startTime, DateTime endTime, IHistorianReadAnswer answer);
		IHistoricAdvising Advise(DateTime startTime, IHistoricAdviseAnswer answer);
	}

	public interface IDescriptionGenerator
	{
		string Description { get; }
	}

	public interface IDriver : IDriverElement, IDisposable
	{
		void Start();
		void Stop();
		IServices Services { get; set; }
		bool IsEnable(string methodName);
		void Execute(string methodName);
	}

	public interface IDriverFactory
	{
		IDescriptionGenerator CreateGenerator();
		IDriver CreateDriver();
		IServices Services { get; set; }
	}

	// The plain objects a host hands to a driver.

	public class Property : IProperty
	{
		public Property(object value) { Value = value; }
		public object Value { get; set; }
	}

	public class PropertyCollection : Dictionary<string, object>, IPropertyCollection
	{
		public IProperty Find(string name)
		{
			object value;
			return TryGetValue(name, out value) ? new Property(value) : null;
		}
	}

	public class ElementOptions : IElementOptions, IElementContext
	{
		public ElementOptions(string kind, string name)
		{
			Kind = kind;
			ConfigurationName = name;
			Properties = new PropertyCollection();
		}

		public string Kind { get; set; }
		public string ConfigurationName { get; set; }
		public PropertyCollection Properties { get; private set; }
		IPropertyCollection IOptions.Properties { get { return Properties; } }
		public IElementContext Context { get { return this; } }

		public ElementOptions With(string name, object value)
		{
			Properties[name] = value;
			return this;
		}
	}

	public class ItemCallback : IItemCallback
	{
		public readonly List<OpcValue> Values = new List<OpcValue>();

		public ItemCallback() : this(TimeSpan.FromSeconds(1)) { }
		public ItemCallback(TimeSpan period) { SubscribePeriod = period; }

		public TimeSpan SubscribePeriod { get; set; }

		public void OnData(OpcValue value)
		{
			lock (Values) Values.Add(value);
		}

		public OpcValue Last
		{
			get { lock (Values) return Values.Count > 0 ? Values[Values.Count - 1] : null; }
		}
	}

	public class AdviseAnswer : IHistoricAdviseAnswer
	{
		public readonly List<OpcValue[]> Reads = new List<OpcValue[]>();

		public void OnRead(OpcValue[] values)
		{
			lock (Reads) Reads.Add(values);
		}
	}

	public class ConsoleLogger : ILogger
	{
		public readonly List<string> Messages = new List<string>();

		public void AddMessage(string message)
		{
			lock (Messages) Messages.Add(message);
			Console.WriteLine(message);
		}

		public void AddFrame(byte[] frame, FrameKind kind, string source)
		{
			string line = source + " " + (kind == FrameKind.Tx ? "->" : "<-") + " " + BitConverter.ToString(frame);
			lock (Messages) Messages.Add(line);
			Console.WriteLine(line);
		}

		public bool Contains(string part)
		{
			lock (Messages) return Messages.Exists(m => m.Contains(part));
		}
	}

	public class Services : IServices
	{
		public Services() { Logger = new ConsoleLogger(); }
		public ConsoleLogger Logger { get; private set; }
		ILogger IServices.Logger { get { return Logger; } }
	}
}
