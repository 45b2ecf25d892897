using System;
using System.Collections.Generic;
using EFTServer.Comm.Tlv.Messages;

namespace EFTServer.Comm.Tlv
{
    /// <summary>
    /// The conversions the serializer and the client use between property values, wire numbers
    /// and message types.
    /// </summary>
    public static class Tools
    {
        public static object CreateInstance(Type type)
        {
            return Activator.CreateInstance(type);
        }

        public static bool IsList(Type type)
        {
            return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>);
        }

        /// <summary>
        /// A number read from the wire as the property's type (an enum, a nullable or a number).
        /// </summary>
        public static object Convert(ulong? value, Type type)
        {
            if (value == null)
                return null;

            type = Nullable.GetUnderlyingType(type) ?? type;
            return type.IsEnum ? Enum.ToObject(type, value.Value) : System.Convert.ChangeType(value.Value, type);
        }

        /// <summary>
        /// A property value for writing; a date becomes the number yyyyMMddHHmmss.
        /// </summary>
        public static T Convert<T>(object value)
        {
            if (value is DateTime dateTime)
                value = ulong.Parse(dateTime.ToString("yyyyMMddHHmmss"));

            return (T) System.Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
        }

        public static MessageType GetMessageType(ITlvBody body)
        {
            return (MessageType) Enum.Parse(typeof(MessageType), body.GetType().Name);
        }

        /// <summary>
        /// A response's type is its request's plus one.
        /// </summary>
        public static MessageType GetMessageResponseType(MessageType requestType)
        {
            return requestType + 1;
        }
    }
}
