// Stand-in for ModuleShared, the SDK that AMP hands its modules: only the members this module calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace ModuleShared
{
    public class SettingStore
    {
    }

    public class SettingSectionStore
    {
    }

    public class WebSettingAttribute : Attribute
    {
        public string ParamFieldName;

        public WebSettingAttribute(string Name, string Description, bool Hidden, string ParamFieldName = "", string InputType = "", string Protection = "", bool Required = false, string Placeholder = "", string Suffix = "", string Tag = "")
        {
            this.ParamFieldName = ParamFieldName;
        }
    }

    public class ProvisionSettingAttribute : Attribute
    {
        public ProvisionSettingAttribute(params object[] Arguments)
        {
        }
    }

    public class EnumDisplayNameAttribute : Attribute
    {
        public EnumDisplayNameAttribute(params object[] Arguments)
        {
        }
    }

    public class StringSelectionSourceAttribute : Attribute
    {
        public StringSelectionSourceAttribute(params object[] Arguments)
        {
        }
    }

    public class InlineActionAttribute : Attribute
    {
        public InlineActionAttribute(params object[] Arguments)
        {
        }
    }

    public class RelatedSettingAttribute : Attribute
    {
        public RelatedSettingAttribute(params object[] Arguments)
        {
        }
    }

    public class StoreEncryptedAttribute : Attribute
    {
        public StoreEncryptedAttribute(params object[] Arguments)
        {
        }
    }

    public class InsecureAttribute : Attribute
    {
    }

    public class JSONMethodAttribute : Attribute
    {
    }

    public class UserActionAttribute : Attribute
    {
        public UserActionAttribute(params object[] Arguments)
        {
        }
    }

    public static class SelectionSources
    {
        public static List<string> IPSelectionSource(object context, IApplicationWrapper app)
        {
            return (from n in NetworkInterface.GetAllNetworkInterfaces()
                    from a in n.GetIPProperties().UnicastAddresses
                    select a.Address.ToString()).ToList();
        }
    }

    public interface IApplicationWrapper
    {
    }

    public interface IRunningTasksManager
    {
    }

    public class WebMethodsBase
    {
    }

    public interface ILogger
    {
        void Info(string message);
        void Warning(string message);
    }

    public class ActionResult
    {
        public bool Status;
        public string Reason;

        public static ActionResult Success => new ActionResult { Status = true };

        public static ActionResult FailureReason(string Reason)
        {
            return new ActionResult { Reason = Reason };
        }
    }

    public class SimpleUser
    {
        public string Id;
        public string SessionID;
        public string Name;
    }
}
