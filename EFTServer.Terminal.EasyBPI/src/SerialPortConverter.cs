/*
 * Converts SerialPort values to and from the text shown in property editors, and flags ports not
 * found on this machine. ConvertTo appends " (Unavailable)" to an absent port, and ConvertFrom
 * strips that suffix before parsing, so both forms map back to the same value.
 */
namespace EFTServer.Terminal.EasyBPI
{
    using System;
    using System.ComponentModel;
    using System.Linq;

    internal class SerialPortConverter : EnumConverter
    {
        /// <summary>
        /// Read once, when the class is first used, so a port attached later still shows as
        /// unavailable until the program restarts.
        /// </summary>
        private static readonly string[] Ports = System.IO.Ports.SerialPort.GetPortNames();
        private readonly Type _enumType;


        public SerialPortConverter(Type type) : base(type)
        {
            _enumType = type;
        }


        public override bool CanConvertTo(ITypeDescriptorContext context, Type destType)
        {
            return destType == typeof(string);
        }


        public override object ConvertTo(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value, Type destType)
        {
            var name = value?.ToString();

            // An enum value of 0 has no name, so it prints as "0"; it is shown as empty text.
            if (name == "0")
            {
                return "";
            }

            return Ports.Contains(name) ? name : $"{name} (Unavailable)";
        }


        public override bool CanConvertFrom(ITypeDescriptorContext context, Type srcType)
        {
            return srcType == typeof(string);
        }


        public override object ConvertFrom(ITypeDescriptorContext context, System.Globalization.CultureInfo culture, object value)
        {
            if (value?.ToString() == "")
            {
                return "";
            }

            // A null value falls back to COM1; any other unknown name makes Enum.Parse throw.
            return Enum.Parse(_enumType, (value?.ToString()?.Replace(" (Unavailable)", "")) ?? "COM1");
        }
    }
}
