// Stand-in for Crestron Home's driver SDK (the host side), in a plain working form: only the types and
// members the driver calls, plus what a host needs to read properties, run commands, apply configuration and listen.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.DeviceDrivers.SDK.EntityModel.Attributes;

namespace Crestron.DeviceDrivers.EntityModel
{
    public enum DriverEntityValueType
    {
        None,
        DotNetBoolean,
        DotNetString,
        DotNetInt32
    }

    public enum DriverEntityCommandResult
    {
        Completed,
        Failure
    }

    /// <summary>A value passed between the host and an entity.</summary>
    public struct DriverEntityValue
    {
        private readonly object _value;

        internal DriverEntityValue(object value)
        {
            _value = value;
        }

        public DriverEntityValue(bool value) : this((object)value)
        {
        }

        public DriverEntityValue(string value) : this((object)value)
        {
        }

        public DriverEntityValue(int value) : this((object)value)
        {
        }

        /// <summary>The value converted to <typeparamref name="T"/>; throws when it cannot be.</summary>
        public T GetValue<T>()
        {
            return (T)Convert.ChangeType(_value, typeof(T), CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return Convert.ToString(_value, CultureInfo.InvariantCulture);
        }
    }

    public sealed class DriverEntityLocalizedString
    {
        public DriverEntityLocalizedString(string text, string key)
        {
        }
    }

    public sealed class DriverEntityPropertyDefinition
    {
        private DriverEntityPropertyDefinition()
        {
        }

        public static DriverEntityPropertyDefinition Create(DriverEntityValueType type, DriverEntityValueType innerType,
            object typeRef, DriverEntityLocalizedString name, object a, object b, object c, object d, object e, object f)
        {
            return new DriverEntityPropertyDefinition();
        }
    }

    public sealed class DriverEntityPropertyMetadata
    {
        public DriverEntityPropertyMetadata(bool a, bool b, bool c)
        {
        }
    }

    public sealed class DriverEntityTypeDefinition
    {
        public DriverEntityTypeDefinition(DriverEntityValueType type, DriverEntityValueType innerType,
            object a, object b, object c, object d, object e)
        {
        }
    }

    public sealed class DriverEntityParameterDefinition
    {
        public DriverEntityParameterDefinition(DriverEntityLocalizedString name, object a, DriverEntityTypeDefinition type,
            object b, object c, object d, object e, bool f, bool g, object h)
        {
        }
    }

    public sealed class DriverEntityCommandDefinition
    {
        public DriverEntityCommandDefinition(Dictionary<string, DriverEntityParameterDefinition> parameters,
            object a, object b, DriverEntityLocalizedString name)
        {
        }
    }

    public sealed class DriverEntityCommandMetadata
    {
        public DriverEntityCommandMetadata(bool a, bool b)
        {
        }
    }

    public sealed class EntityTypeLookup
    {
    }
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
    public sealed class DataDrivenConfigurationControllerArgs
    {
        private DataDrivenConfigurationControllerArgs()
        {
        }

        public static DataDrivenConfigurationControllerArgs FromResources(
            DriverControllerCreationArgs args, DriverImplementationResources resources, string rootId)
        {
            return new DataDrivenConfigurationControllerArgs();
        }
    }

    /// <summary>Per-item errors of a configuration apply; null from the driver means it was accepted.</summary>
    public sealed class ConfigurationItemErrors
    {
        public ConfigurationItemErrors(Dictionary<string, string> itemErrors, string generalError)
        {
            ItemErrors = itemErrors;
        }

        public Dictionary<string, string> ItemErrors { get; private set; }
    }

    /// <summary>The configuration pages: the host applies values, the driver pushes values back.</summary>
    public abstract class DataDrivenConfigurationController
    {
        public enum ApplyConfigurationAction
        {
            CreateDriverInstance,
            FinishConfigurationStep,
            UpdateConfiguration
        }

        /// <summary>Raised for the host when the driver pushes values into the configuration.</summary>
        public event Action<IDictionary<string, DriverEntityValue?>> ValuesChanged;

        public void NotifyValuesChanged(IDictionary<string, DriverEntityValue?> values)
        {
            var handler = ValuesChanged;
            if (handler != null)
                handler(values);
        }

        /// <summary>Called by the host with the values of a configuration page.</summary>
        public abstract ConfigurationItemErrors ApplyConfiguration(
            ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
    }

    public sealed class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
    {
        private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> _apply;

        public DelegateDataDrivenConfigurationController(DataDrivenConfigurationControllerArgs args,
            Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply,
            object a, object b)
        {
            _apply = apply;
        }

        public override ConfigurationItemErrors ApplyConfiguration(
            ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
        {
            return _apply(action, stepId, values);
        }
    }
}

namespace Crestron.DeviceDrivers.SDK
{
    public abstract class DriverAssemblyEntryPoint
    {
        public abstract DriverController CreateDriverControllerInstance(DriverControllerCreationArgs args);
    }

    public sealed class DriverControllerCreationArgs
    {
        public DriverControllerCreationArgs(string driverId, string driverDataDirectoryPath)
        {
            DriverId = driverId;
            DriverDataDirectoryPath = driverDataDirectoryPath;
        }

        public string DriverId { get; private set; }

        public string DriverDataDirectoryPath { get; private set; }
    }

    /// <summary>Writes a driver's SDK-side log lines to the console.</summary>
    public sealed class DriverLogger
    {
        private readonly string _name;

        public DriverLogger(string name)
        {
            _name = name;
        }

        public void Write(string message)
        {
            Console.WriteLine("[" + _name + "] " + message);
        }
    }

    public sealed class DriverImplementationResources
    {
        private DriverImplementationResources(string name)
        {
            Logger = new DriverLogger(name);
            InitLogger = new DriverLogger(name + " init");
        }

        public DriverLogger Logger { get; private set; }

        public DriverLogger InitLogger { get; private set; }

        public static DriverImplementationResources FromCreationArgs(DriverControllerCreationArgs args, Type entryPoint)
        {
            return new DriverImplementationResources(entryPoint.Name);
        }
    }

    /// <summary>What the host holds for one loaded driver: its entity and its configuration.</summary>
    public class DriverController : IDisposable
    {
        protected DriverController(ReflectedAttributeDriverEntity entity, DataDrivenConfigurationController configuration)
        {
            Entity = entity;
            Configuration = configuration;
        }

        public ReflectedAttributeDriverEntity Entity { get; private set; }

        public DataDrivenConfigurationController Configuration { get; private set; }

        public void Dispose()
        {
            Entity.Dispose();
        }
    }

    public sealed class DispatchingDeviceController : DriverController
    {
        public DispatchingDeviceController(ConfigurableDriverEntity root, DriverControllerCreationArgs args)
            : base(root.Entity, root.Configuration)
        {
        }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel.Attributes
{
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class EntityPropertyMetadataAttribute : Attribute
    {
        public bool ExtensionUiProperty { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class EntityCommandMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public sealed class EntityEventAttribute : Attribute
    {
        public string Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Event)]
    public sealed class EntityEventMetadataAttribute : Attribute
    {
        public bool Programmable { get; set; }
    }
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
    /// <summary>A property of an entity; the value is read when the host asks for it.</summary>
    public class PropertyInstance
    {
        public PropertyInstance(DriverEntityPropertyDefinition definition, DriverEntityPropertyMetadata metadata)
        {
        }

        public virtual DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
        {
            return null;
        }
    }

    /// <summary>A command of an entity; reports its result through the callback.</summary>
    public class CommandInstance
    {
        public CommandInstance(string id, DriverEntityCommandDefinition definition, DriverEntityCommandMetadata metadata,
            string[] parameterNames)
        {
        }

        public virtual void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup,
            Action<DriverEntityCommandResult> callback)
        {
            callback(DriverEntityCommandResult.Failure);
        }
    }

    /// <summary>The panel UI definition: the file's current text.</summary>
    public sealed class UiDefinitionProperty : PropertyInstance
    {
        private readonly string _filePath;
        private readonly DriverLogger _logger;

        public UiDefinitionProperty(string filePath, DriverLogger logger)
            : base(null, null)
        {
            _filePath = filePath;
            _logger = logger;
        }

        public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
        {
            try
            {
                return new DriverEntityValue(System.IO.File.ReadAllText(_filePath));
            }
            catch (Exception ex)
            {
                _logger.Write("Cannot read the UI definition " + _filePath + ": " + ex.Message);
                return null;
            }
        }
    }

    /// <summary><c>extension:doCommand</c>: runs the command named by the "command" argument with the other arguments.</summary>
    public sealed class ExtensionDoCommandExecutor : CommandInstance
    {
        private readonly Func<string, CommandInstance> _getCommand;
        private readonly DriverLogger _logger;

        public ExtensionDoCommandExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
            : base("extension:doCommand", null, null, new[] { "command" })
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup,
            Action<DriverEntityCommandResult> callback)
        {
            DriverEntityValue name;
            var rest = args.Where(a => a.Key != "command").ToDictionary(a => a.Key, a => a.Value);
            Run(_getCommand, _logger, args.TryGetValue("command", out name) ? name.GetValue<string>() : null,
                instance, rest, lookup, callback);
        }

        /// <summary>Runs the named command, or reports Failure when there is none by that name.</summary>
        internal static void Run(Func<string, CommandInstance> getCommand, DriverLogger logger, string id, object instance,
            IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup, Action<DriverEntityCommandResult> callback)
        {
            var command = id == null ? null : getCommand(id);
            if (command == null)
            {
                logger.Write("No command '" + id + "'.");
                callback(DriverEntityCommandResult.Failure);
                return;
            }

            command.Execute(instance, args, lookup, callback);
        }
    }

    /// <summary><c>extension:setPropertyValue</c>: runs <c>set&lt;Key&gt;</c> with the "value" argument.</summary>
    public sealed class ExtensionSetPropertyValueExecutor : CommandInstance
    {
        private readonly Func<string, CommandInstance> _getCommand;
        private readonly DriverLogger _logger;

        public ExtensionSetPropertyValueExecutor(Func<string, CommandInstance> getCommand, DriverLogger logger)
            : base("extension:setPropertyValue", null, null, new[] { "key", "value" })
        {
            _getCommand = getCommand;
            _logger = logger;
        }

        public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup,
            Action<DriverEntityCommandResult> callback)
        {
            DriverEntityValue key, value;
            string id = null;
            if (args.TryGetValue("key", out key) && args.TryGetValue("value", out value))
            {
                var name = key.GetValue<string>();
                if (!string.IsNullOrEmpty(name))
                    id = "set" + char.ToUpperInvariant(name[0]) + name.Substring(1);
                args = new Dictionary<string, DriverEntityValue> { { "value", value } };
            }

            ExtensionDoCommandExecutor.Run(_getCommand, _logger, id, instance, args, lookup, callback);
        }
    }

    /// <summary>An entity's properties, commands and events by id: the attributed members and those added at run time.</summary>
    public class ReflectedAttributeDriverEntity : IDisposable
    {
        private readonly object _sync = new object();
        private readonly Dictionary<string, KeyValuePair<object, PropertyInstance>> _properties =
            new Dictionary<string, KeyValuePair<object, PropertyInstance>>();
        private readonly Dictionary<string, KeyValuePair<object, CommandInstance>> _commands =
            new Dictionary<string, KeyValuePair<object, CommandInstance>>();
        private readonly Dictionary<string, EventInfo> _events = new Dictionary<string, EventInfo>();

        public ReflectedAttributeDriverEntity(string controllerId)
        {
            ControllerId = controllerId;
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Instance;
            foreach (var p in GetType().GetProperties(flags))
            {
                var a = p.GetCustomAttribute<EntityPropertyAttribute>();
                if (a != null)
                    AddProperty(this, a.Id, new MemberProperty(p));
            }

            foreach (var m in GetType().GetMethods(flags))
            {
                var a = m.GetCustomAttribute<EntityCommandAttribute>();
                if (a != null)
                    AddCommand(this, a.Id, new MethodCommand(m));
            }

            foreach (var e in GetType().GetEvents(flags))
            {
                var a = e.GetCustomAttribute<EntityEventAttribute>();
                if (a != null)
                    _events[a.Id] = e;
            }
        }

        public string ControllerId { get; private set; }

        /// <summary>Raised for the host when the entity says a property's value changed.</summary>
        public event Action<string, DriverEntityValue> PropertyChanged;

        /// <summary>Raised for the host when the entity's set of properties and commands changed.</summary>
        public event EventHandler DefinitionChanged;

        public IEnumerable<string> EventIds
        {
            get { return _events.Keys; }
        }

        /// <summary>The property's current value; null for an unknown id or no value.</summary>
        public DriverEntityValue? GetPropertyValue(string id)
        {
            KeyValuePair<object, PropertyInstance> p;
            lock (_sync)
            {
                if (!_properties.TryGetValue(id, out p))
                    return null;
            }

            return p.Value.GetValue(p.Key, null);
        }

        public void ExecuteCommand(string id, IDictionary<string, DriverEntityValue> args, Action<DriverEntityCommandResult> callback)
        {
            KeyValuePair<object, CommandInstance> c;
            bool found;
            lock (_sync)
                found = _commands.TryGetValue(id, out c);

            if (found)
                c.Value.Execute(c.Key, args ?? new Dictionary<string, DriverEntityValue>(), null, callback);
            else
                callback(DriverEntityCommandResult.Failure);
        }

        public void SubscribeEvent(string id, EventHandler handler)
        {
            _events[id].AddEventHandler(this, handler);
        }

        protected void AddProperty(object instance, string id, PropertyInstance property)
        {
            lock (_sync)
                _properties[id] = new KeyValuePair<object, PropertyInstance>(instance, property);
        }

        protected void AddCommand(object instance, string id, CommandInstance command)
        {
            lock (_sync)
                _commands[id] = new KeyValuePair<object, CommandInstance>(instance, command);
        }

        protected void RemoveProperty(string id)
        {
            lock (_sync)
                _properties.Remove(id);
        }

        protected void RemoveCommand(string id)
        {
            lock (_sync)
                _commands.Remove(id);
        }

        protected CommandInstance GetCommand(string id)
        {
            KeyValuePair<object, CommandInstance> c;
            lock (_sync)
                return _commands.TryGetValue(id, out c) ? c.Value : null;
        }

        protected void NotifyPropertyChanged(string id, DriverEntityValue value)
        {
            var handler = PropertyChanged;
            if (handler != null)
                handler(id, value);
        }

        protected void RaiseDefinitionChangedEvent()
        {
            var handler = DefinitionChanged;
            if (handler != null)
                handler(this, EventArgs.Empty);
        }

        /// <summary>Stops notifying the host.</summary>
        public virtual void Dispose()
        {
            PropertyChanged = null;
            DefinitionChanged = null;
        }

        private sealed class MemberProperty : PropertyInstance
        {
            private readonly PropertyInfo _property;

            public MemberProperty(PropertyInfo property)
                : base(null, null)
            {
                _property = property;
            }

            public override DriverEntityValue? GetValue(object instance, EntityTypeLookup lookup)
            {
                var value = _property.GetValue(instance);
                return value == null ? (DriverEntityValue?)null : new DriverEntityValue(value);
            }
        }

        private sealed class MethodCommand : CommandInstance
        {
            private readonly MethodInfo _method;

            public MethodCommand(MethodInfo method)
                : base(method.Name, null, null, new string[0])
            {
                _method = method;
            }

            public override void Execute(object instance, IDictionary<string, DriverEntityValue> args, EntityTypeLookup lookup,
                Action<DriverEntityCommandResult> callback)
            {
                try
                {
                    _method.Invoke(instance, null);
                }
                catch (TargetInvocationException ex)
                {
                    Console.WriteLine("Command " + _method.Name + " failed: " + ex.GetBaseException().Message);
                    callback(DriverEntityCommandResult.Failure);
                    return;
                }

                callback(DriverEntityCommandResult.Completed);
            }
        }
    }

    public sealed class ConfigurableDriverEntity
    {
        public ConfigurableDriverEntity(string controllerId, ReflectedAttributeDriverEntity entity,
            DataDrivenConfigurationController configuration)
        {
            Entity = entity;
            Configuration = configuration;
        }

        public ReflectedAttributeDriverEntity Entity { get; private set; }

        public DataDrivenConfigurationController Configuration { get; private set; }
    }
}
