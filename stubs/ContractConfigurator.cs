// A small working replacement for Contract Configurator, which no registry serves, written from
// ChatterBox's calls: behaviour factories, config parsing and checks, and a contract whose states
// fire its triggered behaviours and whose behaviours are saved and loaded.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ContractConfigurator
{
    public interface IContractConfiguratorFactory
    {
        string ErrorPrefix();
    }

    public static class LoggingUtil
    {
        public static void LogError(IContractConfiguratorFactory obj, string format, params object[] args)
        {
            Debug.LogError("[ContractConfigurator] " + string.Format(format, args));
        }
    }

    public static class Validation
    {
        public static bool Between<T>(T value, T min, T max) where T : IComparable<T>
        {
            if (value.CompareTo(min) < 0 || value.CompareTo(max) > 0)
            {
                throw new ArgumentException(string.Format(CultureInfo.InvariantCulture, "must be between {0} and {1}, was {2}.", min, max, value));
            }

            return true;
        }
    }

    public static class ConfigNodeUtil
    {
        /// <summary>A required value: a missing key is an error.</summary>
        public static bool ParseValue<T>(ConfigNode configNode, string key, Action<T> setter, IContractConfiguratorFactory obj)
        {
            if (!configNode.HasValue(key))
            {
                LoggingUtil.LogError(obj, "{0}: missing required value '{1}'.", Prefix(obj), key);
                return false;
            }

            return ParseValue(configNode, key, setter, obj, default(T), x => true);
        }

        public static bool ParseValue<T>(ConfigNode configNode, string key, Action<T> setter, IContractConfiguratorFactory obj, T defaultValue)
        {
            return ParseValue(configNode, key, setter, obj, defaultValue, x => true);
        }

        /// <summary>A missing key gives the default; a bad or invalid value is logged and gives false.</summary>
        public static bool ParseValue<T>(ConfigNode configNode, string key, Action<T> setter, IContractConfiguratorFactory obj, T defaultValue, Func<T, bool> validation)
        {
            if (!configNode.HasValue(key))
            {
                setter(defaultValue);
                return true;
            }

            try
            {
                T value = (T)Parse(typeof(T), configNode.GetValues(key));
                if (!validation(value))
                {
                    throw new ArgumentException("is not valid.");
                }

                setter(value);
                return true;
            }
            catch (Exception e)
            {
                LoggingUtil.LogError(obj, "{0}: invalid value '{1}' for '{2}': {3}", Prefix(obj), configNode.GetValue(key), key, e.Message);
                return false;
            }
        }

        public static ConfigNode[] GetChildNodes(ConfigNode configNode, string name)
        {
            return configNode.GetNodes(name);
        }

        private static string Prefix(IContractConfiguratorFactory obj)
        {
            return obj == null ? "ContractConfigurator" : obj.ErrorPrefix();
        }

        private static object Parse(Type type, string[] values)
        {
            if (type == typeof(List<string>))
            {
                return values.ToList();
            }

            string text = values[0].Trim();
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type == typeof(string))
            {
                return values[0];
            }

            if (type.IsEnum)
            {
                object value = Enum.Parse(type, text, true);
                if (!Enum.IsDefined(type, value))
                {
                    throw new ArgumentException("is not a " + type.Name + ".");
                }

                return value;
            }

            if (type == typeof(Color))
            {
                return text.StartsWith("#") ? ParseHexColor(text) : ConfigNode.ParseColor(text);
            }

            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }

        /// <summary>"#RRGGBB" or "#RRGGBBAA".</summary>
        private static Color ParseHexColor(string text)
        {
            if (text.Length != 7 && text.Length != 9)
            {
                throw new FormatException("a colour is #RRGGBB or #RRGGBBAA.");
            }

            Func<int, float> part = i => int.Parse(text.Substring(i, 2), NumberStyles.HexNumber) / 255f;
            return new Color(part(1), part(3), part(5), text.Length == 9 ? part(7) : 1f);
        }
    }

    public abstract class BehaviourFactory : IContractConfiguratorFactory
    {
        public string name;
        public string type;

        public virtual bool Load(ConfigNode configNode)
        {
            bool valid = ConfigNodeUtil.ParseValue<string>(configNode, "type", x => type = x, this);
            valid &= ConfigNodeUtil.ParseValue<string>(configNode, "name", x => name = x, this, type);
            return valid;
        }

        public string ErrorPrefix()
        {
            return "BEHAVIOUR '" + name + "' of type '" + type + "'";
        }

        public abstract ContractBehaviour Generate(ConfiguredContract contract);
    }

    public abstract class ContractBehaviour
    {
        public void Save(ConfigNode configNode) { OnSave(configNode); }

        public void Load(ConfigNode configNode) { OnLoad(configNode); }

        protected virtual void OnSave(ConfigNode configNode) { }

        protected virtual void OnLoad(ConfigNode configNode) { }

        internal virtual void OnStateChange(Behaviour.TriggeredBehaviour.State state, string parameterName) { }
    }

    /// <summary>A contract that the host moves: accepted, completed, failed, or a parameter done.</summary>
    public class ConfiguredContract
    {
        public readonly List<ContractBehaviour> Behaviours = new List<ContractBehaviour>();

        public void Accept() { Fire(Behaviour.TriggeredBehaviour.State.CONTRACT_ACCEPTED, null); }

        public void Complete() { Fire(Behaviour.TriggeredBehaviour.State.CONTRACT_SUCCESS, null); }

        public void Fail() { Fire(Behaviour.TriggeredBehaviour.State.CONTRACT_FAILED, null); }

        public void ParameterCompleted(string parameterName) { Fire(Behaviour.TriggeredBehaviour.State.PARAMETER_COMPLETED, parameterName); }

        public void ParameterFailed(string parameterName) { Fire(Behaviour.TriggeredBehaviour.State.PARAMETER_FAILED, parameterName); }

        /// <summary>Saves a BEHAVIOUR node for each behaviour, with its type.</summary>
        public void Save(ConfigNode configNode)
        {
            foreach (ContractBehaviour behaviour in Behaviours)
            {
                ConfigNode child = configNode.AddNode("BEHAVIOUR");
                child.AddValue("type", behaviour.GetType().FullName);
                behaviour.Save(child);
            }
        }

        /// <summary>Makes each saved behaviour again from its type, as the game does on a scene change.</summary>
        public static ConfiguredContract Load(ConfigNode configNode)
        {
            var contract = new ConfiguredContract();
            foreach (ConfigNode child in configNode.GetNodes("BEHAVIOUR"))
            {
                Type type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(child.GetValue("type"))).First(t => t != null);
                var behaviour = (ContractBehaviour)Activator.CreateInstance(type);
                behaviour.Load(child);
                contract.Behaviours.Add(behaviour);
            }

            return contract;
        }

        private void Fire(Behaviour.TriggeredBehaviour.State state, string parameterName)
        {
            foreach (ContractBehaviour behaviour in Behaviours.ToList())
            {
                behaviour.OnStateChange(state, parameterName);
            }
        }
    }
}

namespace ContractConfigurator.Behaviour
{
    /// <summary>Calls TriggerAction when the contract reaches onState, or a listed parameter does.</summary>
    public abstract class TriggeredBehaviour : ContractBehaviour
    {
        public enum State { CONTRACT_ACCEPTED, CONTRACT_FAILED, CONTRACT_SUCCESS, PARAMETER_COMPLETED, PARAMETER_FAILED }

        public enum LegacyState { CONTRACT_ACCEPTED, CONTRACT_FAILED, CONTRACT_SUCCESS, PARAMETER_COMPLETED }

        protected State onState;
        protected List<string> parameter = new List<string>();

        protected TriggeredBehaviour()
        {
        }

        protected TriggeredBehaviour(State onState, List<string> parameter)
        {
            this.onState = onState;
            this.parameter = new List<string>(parameter);
        }

        protected abstract void TriggerAction();

        internal override void OnStateChange(State state, string parameterName)
        {
            if (state == onState && (parameterName == null || parameter.Contains(parameterName)))
            {
                TriggerAction();
            }
        }

        protected override void OnSave(ConfigNode configNode)
        {
            configNode.AddValue("onState", onState);
            foreach (string p in parameter)
            {
                configNode.AddValue("parameter", p);
            }
        }

        protected override void OnLoad(ConfigNode configNode)
        {
            onState = (State)Enum.Parse(typeof(State), configNode.GetValue("onState"));
            parameter = configNode.GetValues("parameter").ToList();
        }
    }
}
