using System;
using System.ComponentModel;
using System.Linq;
using a;

namespace KnxScanner
{
    /// <summary>
    /// One KNXnet/IP device as its search responses describe it.
    /// </summary>
    [TypeDescriptionProvider(typeof(KnxDeviceColumns))]
    internal sealed class KnxDevice
    {
        public string IndividualAddress { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string IP { get; set; } = string.Empty;
        public string Mac { get; set; } = string.Empty;
        public string Serial { get; set; } = string.Empty;
        public string Multicast { get; set; } = string.Empty;
        public int Port { get; set; }

        /// <summary>
        /// Supported service families as hex id and version, e.g. "04v1, 05v1".
        /// </summary>
        public string Services { get; set; } = string.Empty;

        /// <summary>
        /// Medium text: Strings.ada()/adb()/adc()/acq() for TP1/PL110/RF/IP, else the medium code.
        /// </summary>
        public string Medium { get; set; } = string.Empty;

        public long ResponseMs { get; set; }
        public bool ProgrammingMode { get; set; }
        public bool Secure { get; set; }
        public string SecuredServices { get; set; } = string.Empty;

        /// <summary>
        /// Role parts joined by Strings.ach(): Strings.acd() for routing, Strings.acf() for
        /// tunnelling, Strings.acg() when the device offers neither.
        /// </summary>
        public string Role { get; set; } = string.Empty;

        /// <summary>
        /// Identifies the device between two scans.
        /// </summary>
        public string Label => string.Join(" ", IndividualAddress, Name, IP);
    }

    /// <summary>
    /// Adds the grid's column keys as read-only aliases of the device properties, so each column
    /// binds and sorts by its DataPropertyName.
    /// </summary>
    internal sealed class KnxDeviceColumns : TypeDescriptionProvider
    {
        static readonly (string Column, string Property)[] Columns =
        {
            (Strings.aow(), nameof(KnxDevice.IndividualAddress)), (Strings.afd(), nameof(KnxDevice.Name)),
            (Strings.aox(), nameof(KnxDevice.IP)), (Strings.afi(), nameof(KnxDevice.Mac)),
            (Strings.apa(), nameof(KnxDevice.ResponseMs)), (Strings.afl(), nameof(KnxDevice.Role)),
            (Strings.agc(), nameof(KnxDevice.Secure)), (Strings.afu(), nameof(KnxDevice.Serial)),
            (Strings.aoz(), nameof(KnxDevice.Multicast)), (Strings.aoy(), nameof(KnxDevice.Port)),
            (Strings.afx(), nameof(KnxDevice.Services)), (Strings.afn(), nameof(KnxDevice.Medium)),
        };

        public KnxDeviceColumns() : base(TypeDescriptor.GetProvider(typeof(object))) { }

        public override ICustomTypeDescriptor GetTypeDescriptor(Type objectType, object instance) =>
            new Descriptor(base.GetTypeDescriptor(objectType, instance));

        sealed class Descriptor : CustomTypeDescriptor
        {
            public Descriptor(ICustomTypeDescriptor parent) : base(parent) { }

            public override PropertyDescriptorCollection GetProperties() => GetProperties(null);

            public override PropertyDescriptorCollection GetProperties(Attribute[] attributes)
            {
                PropertyDescriptorCollection own = base.GetProperties(attributes);
                var aliases = Columns.Where(c => own.Find(c.Column, false) == null)
                    .Select(c => (PropertyDescriptor)new Alias(c.Column, own.Find(c.Property, false)));
                return new PropertyDescriptorCollection(own.Cast<PropertyDescriptor>().Concat(aliases).ToArray(), true);
            }
        }

        sealed class Alias : PropertyDescriptor
        {
            readonly PropertyDescriptor target;

            public Alias(string name, PropertyDescriptor target) : base(name, null) { this.target = target; }

            public override Type ComponentType => target.ComponentType;
            public override bool IsReadOnly => true;
            public override Type PropertyType => target.PropertyType;
            public override bool CanResetValue(object component) => false;
            public override object GetValue(object component) => target.GetValue(component);
            public override void ResetValue(object component) { }
            public override void SetValue(object component, object value) => throw new NotSupportedException();
            public override bool ShouldSerializeValue(object component) => false;
        }
    }
}
