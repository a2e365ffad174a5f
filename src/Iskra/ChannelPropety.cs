/*
 * Child node of a channel that only keeps the options and callback it was created with. Its
 * runtime methods have empty bodies, and AddChild returns null, so nothing can be nested beneath
 * it.
 */
using System;

using InSAT.OPC;
using InSAT.MasterOpc.Common;

namespace MasterOpc.Iskra
{
	/// <summary>
	/// Канал
	/// </summary>
	public class ChannelPropety : IDriverElement, IRuntimeElement
	{
		public IElementOptions Options;

		public IItemCallback Callback;

		/// <summary>
		/// Stores both arguments as given, without checking them.
		/// </summary>
		public ChannelPropety(IElementOptions options, IItemCallback callback)
		{
			Options = options;
			Callback = callback;
		}

		#region IRuntimeElement Members

		public void OnChange()
		{
		}

		public void Write(object value, IWriteAnswer writing)
		{
		}

		public void Read(DateTime startTime, DateTime endTime, IHistorianReadAnswer reading)
		{
		}

		void InSAT.MasterOpc.Common.IRuntimeElement.Read(InSAT.MasterOpc.Common.IReadAnswer reading)
		{
		}

		#endregion

		#region IDriverElement Members

		public IDriverElement AddChild(IElementOptions options, IItemCallback callback)
		{
			return null;
		}

		public void RemoveChild(IDriverElement element)
		{
		}

		#endregion
	}
}
