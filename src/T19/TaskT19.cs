/*
 * Groups the parameter channels, property children and archive values of one controller task. It
 * builds each child from its option kind and passes channel reads and writes on to ServerT19. On
 * each tick it polls its channels, then the archives that have advised. The server calls
 * ProcessPriorityParams before its ordinary reads so that priority channels are refreshed more
 * often.
 */
using System;
using System.Diagnostics;
using InSAT.MasterOpc.Common;
using System.Collections.Generic;
using System.Collections;
using MasterOpc.Torvonix;

namespace MasterOpc.T19
{
	/// <summary>
	/// Summary description for TaskT19.
	/// </summary>
    public class TaskT19 : IDriverElement, ITickElement
    {
        public InSAT.MasterOpc.Common.IElementOptions Options;
        public InSAT.MasterOpc.Common.IItemCallback Callback;
        public ServerT19 Parent;
        /// <summary>
        /// The task number from the "Number" option. A missing or invalid value makes the
        /// constructor throw.
        /// </summary>
        public byte Number = 0;
        public bool Verbose = false;
        private InSAT.MasterOpc.Common.IServices _Services;
        /// <summary>
        /// Looks only at the PriorityParams list, which AddChild fills for Boolean channels alone.
        /// </summary>
        public bool HasPriorityParams
        {
            get
            {
                return PriorityParams.Count > 0;
            }
        }
        /// <summary>
        /// Checks every channel, not just those in PriorityParams. Each priority channel decides
        /// from its own interval whether to read.
        /// </summary>
        public void ProcessPriorityParams()
        {
            foreach (ChannelT19 channel in ChannelValues)
            {
                if (channel.IsPriorityParam)
                    channel.PriorityOnTime();
            }
        }
        public System.Collections.ArrayList ChannelPropertys = new System.Collections.ArrayList();
        /// <summary>
        /// All typed channels polled on each tick, guarded by a lock on the list itself.
        /// </summary>
        public System.Collections.ArrayList ChannelValues = new System.Collections.ArrayList();
        private System.Collections.ArrayList Archives = new ArrayList();
        /// <summary>
        /// The archives that called ChildAdvise. Only these are polled in OnTime.
        /// </summary>
        protected System.Collections.ArrayList AdvisedArchives = new System.Collections.ArrayList();
        private List<ChannelT19> PriorityParams = new List<ChannelT19>();

        public TaskT19(ServerT19 _Parent, InSAT.MasterOpc.Common.IElementOptions options, InSAT.MasterOpc.Common.IItemCallback callback)
        {
            Options = options;
            Callback = callback;
            Parent = _Parent;
            Number = Convert.ToByte(((InSAT.MasterOpc.Common.IOptions)Options).Properties.Find("Number").Value.ToString());
        }

        #region IDriverElement Members

        /// <summary>
        /// A kind ending in "W" turns on Output. Date and time channels are always writable, and
        /// string channels never are. Output is set after the constructor runs. Unknown kinds
        /// become property children.
        /// </summary>
        public virtual IDriverElement AddChild(IElementOptions options, IItemCallback callback)
        {
            string kind = ((InSAT.MasterOpc.Common.IOptions)options).Kind;
            switch (kind)
            {
                case "TaskT19ParamFloatW":
                case "TaskT19ParamFloat":
                    Trace.WriteLine("TaskT19: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelT19 child2 = new ChannelT19(this, options, callback, ChannelT19Type.Float);
                    child2.Services = Services;
                    child2.Verbose = Verbose;
                    lock (ChannelValues)
                        ChannelValues.Add(child2);
                    if (((InSAT.MasterOpc.Common.IOptions)options).Kind == "TaskT19ParamFloatW")
                        child2.Output = true;
                    return child2;
                case "TaskT19ParamBooleanW":
                case "TaskT19ParamBoolean":
                    Trace.WriteLine("TaskT19: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelT19 child1 = new ChannelT19(this, options, callback, ChannelT19Type.Boolean);
                    child1.Services = Services;
                    child1.Verbose = Verbose;
                    lock (ChannelValues)
                        ChannelValues.Add(child1);
                    if (((InSAT.MasterOpc.Common.IOptions)options).Kind == "TaskT19ParamBooleanW")
                        child1.Output = true;
                    // Only this case adds to PriorityParams, so only Boolean channels make
                    // HasPriorityParams true.
                    if (child1.IsPriorityParam)
                        PriorityParams.Add(child1);
                    return child1;
                case "TaskT19ParamIntegerW":
                case "TaskT19ParamInteger":
                    Trace.WriteLine("TaskT19: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelT19 child3 = new ChannelT19(this, options, callback, ChannelT19Type.Integer);
                    child3.Services = Services;
                    child3.Verbose = Verbose;
                    lock (ChannelValues)
                        ChannelValues.Add(child3);
                    if (((InSAT.MasterOpc.Common.IOptions)options).Kind == "TaskT19ParamIntegerW")
                        child3.Output = true;
                    return child3;
                case "TaskT19ParamString":
                    Trace.WriteLine("TaskT19: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelT19 child4 = new ChannelT19(this, options, callback, ChannelT19Type.String);
                    child4.Services = Services;
                    child4.Verbose = Verbose;
                    lock (ChannelValues)
                        ChannelValues.Add(child4);
                    return child4;
                case "TaskT19ParamDate":
                    Trace.WriteLine("TaskT19: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelT19 child5 = new ChannelT19(this, options, callback, ChannelT19Type.Date);
                    child5.Services = Services;
                    child5.Verbose = Verbose;
                    child5.Output = true;
                    lock (ChannelValues)
                        ChannelValues.Add(child5);
                    return child5;
                case "TaskT19ParamTime":
                    Trace.WriteLine("TaskT19: Создаётся параметр " + options.Context.ConfigurationName);
                    ChannelT19 child6 = new ChannelT19(this, options, callback, ChannelT19Type.Time);
                    child6.Services = Services;
                    child6.Verbose = Verbose;
                    child6.Output = true;
                    lock (ChannelValues)
                        ChannelValues.Add(child6);
                    return child6;
                case "Arch19Value":
                    Trace.WriteLine("T17: Создаётся Архив " + options.Context.ConfigurationName);
                    Arch19Value childv = new Arch19Value(this, options, callback);
                    childv.Services = Services;
                    childv.Verbose = Verbose;
                    lock (Archives)
                        Archives.Add(childv);
                    return childv;
                default:
                    Trace.WriteLine("TaskT19: Создаётся свойство, Kind=" + ((InSAT.MasterOpc.Common.IOptions)options).Kind
                        + ", Name=" + options.Context.ConfigurationName);
                    MasterOpc.T17.ChannelPropety child7 = new MasterOpc.T17.ChannelPropety(options, callback);
                    ChannelPropertys.Add(child7);
                    return child7;
            }
        }

        /// <summary>
        /// Removes the element from the three child lists. It is not removed from AdvisedArchives
        /// or PriorityParams.
        /// </summary>
        public virtual void RemoveChild(IDriverElement element)
        {
            try
            {
                ChannelValues.Remove(element);
                ChannelPropertys.Remove(element);
                Archives.Remove(element);
            }
            catch (Exception) { }
        }

        public InSAT.MasterOpc.Common.IServices Services
        {
            set
            {
                _Services = value;
            }
            get
            {
                return _Services;
            }
        }

        #endregion

        public void OnChange(ChannelT19 who)
        {
            Parent.OnChange(who);
        }

        /// <summary>
        /// Every read goes through ServerT19, which may run priority channels first.
        /// </summary>
        public byte[] ReadShortParam(UInt16 ParamNumber)
        {
            return Parent.ReadShortParam(ParamNumber);
        }

        public byte[] ReadLongParam(UInt16 ParamNumber, int DesiredLen)
        {
            return Parent.ReadLongParam(ParamNumber, DesiredLen);
        }
        public byte[] ReadIndexedParams(UInt16 ParamNumber, UInt16 Index, byte Quantity)
        {
            return Parent.ReadIndexedParams(ParamNumber, Index, Quantity);
        }
        /// <summary>
        /// The channel's write access level lets the server decide whether to request level 2
        /// access before writing.
        /// </summary>
        public bool WriteParam(UInt16 ParamNumber, byte len, byte[] val, int WriteAccessLevel)
        {
            return Parent.WriteParam(ParamNumber, len, val, WriteAccessLevel);
        }

        /// <summary>
        /// Holds the channel lock while scanning and stops at the first channel that needs level 2.
        /// </summary>
        public bool HasLevel2Params()
        {
            lock (ChannelValues)
            {
                foreach (ChannelT19 ch in ChannelValues)
                {
                    if (ch.LevelNot1())
                        return true;
                }
            }
            return false;
        }
        /// <summary>
        /// ArrayList.Remove drops only the first matching entry.
        /// </summary>
        public void ChildCancel(Arch19Value who)
        {
            lock (AdvisedArchives) AdvisedArchives.Remove(who);
        }
        /// <summary>
        /// A duplicate advise adds the archive again, so it is polled twice on each tick.
        /// </summary>
        public void ChildAdvise(Arch19Value who)
        {
            lock (AdvisedArchives) AdvisedArchives.Add(who);
        }
        /// <summary>
        /// Channels are polled before archives, each group under its own lock.
        /// </summary>
        public void OnTime()
        {
            lock (ChannelValues)
            {
                foreach (ChannelT19 ch in ChannelValues)
                {
                    ch.OnTime();
                }
            }
            lock (AdvisedArchives)
            {
                foreach (Arch19Value arch in AdvisedArchives)
                {
                    arch.OnTime();
                }
            }
        }
    }
}
