/*
 * Converts between TlvBlock trees and message objects by reflection over the Tlv attributes on
 * their properties. Deserialize picks the message type from the header block, creates an instance
 * and fills each attributed property from the child block with the matching tag, recursing into
 * groups and lists. Serialize walks the same cached property list the other way, building a block
 * tagged by the class's own attribute. The attribute subclass chooses the encoding (BCD, hex, bit
 * field, ASCII, raw bytes or date), and its Size becomes a byte count by dividing by 2 or 8.
 */
using EFTServer.Comm.Tlv.Messages;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace EFTServer.Comm.Tlv
{
    public static class TlvSerializer
    {
        public static ITlvMessage Deserialize(TlvBlock root)
        {
            // The message-type number in the header group selects the generic TlvMessage type to
            // build, through the type-name lookup in TlvHelper.
            Type type = TlvHelper.MessageTypeToType(TlvHelper.GetMessageType(root[Tag.Group_Header]));
            return (ITlvMessage) DeserializeClass(root, type);
        }

        private static object DeserializeClass(TlvBlock block, Type t)
        {
            // this is the default constructor 
            object o = Tools.CreateInstance(t);

            foreach (Tuple<PropertyInfo, TlvAttribute[]> propertyAndAttribute in
                TlvAttributeCache.GetPropertiesAndAttributes(o.GetType()))
            {
                PropertyInfo propertyInfo = propertyAndAttribute.Item1;
                TlvAttribute[] tlvAttributes = propertyAndAttribute.Item2;

                object groupOrData = DeserializeProperty(block, propertyInfo.PropertyType, tlvAttributes);
                // Null means the tag was absent and not required, so the property keeps the value
                // the constructor gave it.
                if (groupOrData != null)
                {
                    propertyInfo.SetValue(o, groupOrData);
                }
            }

            return o;
        }

        private static object DeserializeProperty(TlvBlock block, Type t, params TlvAttribute[] tlvAttrs)
        {
            if (tlvAttrs.Length == 0)
                return null;

            TlvAttribute tlvAttr = tlvAttrs.First();
            // With several attributes the group attribute decides which tag is looked up in this
            // block; the other attribute is applied inside it.
            if (tlvAttrs.Any(a => a is TlvGroupAttribute) && tlvAttrs.Length > 1)
                tlvAttr = tlvAttrs.First(a => a is TlvGroupAttribute);

            TlvBlock innerBlock = block[tlvAttr.Tag];
            if (innerBlock == null)
            {
                // Mandatory and Echoed tags must be present; any other requirement lets the
                // property be skipped.
                if (tlvAttr.Requirement == Requirement.Mandatory || tlvAttr.Requirement == Requirement.Echoed)
                    throw new Exception("Tag not found: " + tlvAttr.Tag);

                // the object isn't in the message, continue with next property
                return null;
            }

            switch (tlvAttr)
            {
                // this is a group
                case TlvGroupAttribute _:
                {
                    // The first attribute other than the group one, or null when the group
                    // attribute is alone on the property.
                    TlvAttribute otherAttr = tlvAttrs.FirstOrDefault(b => !b.Equals(tlvAttr));

                    // Each child of the group block becomes one list element; with otherAttr, each
                    // child must itself contain a block with otherAttr's tag, matching the table
                    // records that serialization writes.
                    if (Tools.IsList(t))
                    {
                        object output = (IList) Tools.CreateInstance(t);
                        Type elementType = t.GetGenericArguments()[0];
                        // it's a list, parse every element in the list
                        foreach (TlvBlock child in innerBlock.GetChildren())
                        {
                            if (otherAttr != null)
                            {
                                // enclosing group has a tag, set that one
                                ((IList) output).Add(DeserializeProperty(child, elementType, otherAttr));
                            }
                            else
                            {
                                // should be a class or string
                                ((IList) output).Add(DeserializeClass(child, elementType));
                            }
                        }

                        return output;
                    }

                    // if this class has an attribute that overwrites this one, set that
                    if (otherAttr != null)
                    {
                        // The group tag is consumed here and the inner block is decoded as a
                        // single value by the other attribute.
                        return DeserializeProperty(innerBlock, t, otherAttr);
                    }

                    return DeserializeClass(innerBlock, t);
                }
                case TlvBCDNumberAttribute _:
                {
                    // Two BCD digits fit in one byte, so a size of 12 reads 6 bytes.
                    int bytes = tlvAttr.Size / 2;

                    return Tools.Convert(Conversions.BcdToUInt64(innerBlock.Data, bytes), t);
                }
                case TlvASCIIStringAttribute _:
                    // string is simple
                    return Conversions.BcdToString(innerBlock.Data);
                case TlvBitFieldAttribute _:
                {
                    // Size counts bits here, so 64 reads 8 bytes.
                    int bytes = tlvAttr.Size / 8;

                    return Tools.Convert(Conversions.BytesToUInt64(innerBlock.Data, bytes), t);
                }
                case TlvBytesAttribute _:
                    // Raw bytes are returned unchanged, without any length check against Size.
                    return innerBlock.Data;
                case TlvHexNumberAttribute _:
                {
                    int bytes = tlvAttr.Size / 2;

                    return Tools.Convert(Conversions.HexToUInt64(innerBlock.Data, bytes), t);
                }
                case TlvDateTimeAttribute _:
                    // date is simple
                    return Conversions.BcdToDateTime(innerBlock.Data);
            }

            // An attribute type not listed above yields null, which leaves the property unset.
            return null;
        }

        public static TlvBlock Serialize(object o)
        {
            return SerializeClass(o);
        }

        private static TlvBlock SerializeClass(object o)
        {
            Type t = o.GetType();

            // get the TlvBlock identity
            List<TlvAttribute> attributes = TlvAttributeCache.GetAttributes(t);
            // The class must carry at least one Tlv attribute; the first one's tag becomes the tag
            // of the block built for it.
            if (!attributes.Any())
                throw new Exception("No Attribute is class " + t.FullName);


            TlvBlock block = new TlvBlock(attributes.First().Tag);

            foreach (Tuple<PropertyInfo, TlvAttribute[]> propertyAndAttribute in
                TlvAttributeCache.GetPropertiesAndAttributes(t))
            {
                PropertyInfo propertyInfo = propertyAndAttribute.Item1;
                TlvAttribute[] tlvAttributes = propertyAndAttribute.Item2;

                object val = propertyInfo.GetValue(o);
                // Null properties are skipped here, so SerializeProperty's mandatory empty-block
                // branch is reached only for null list elements with an element attribute.
                if (val == null || tlvAttributes.Length == 0)
                    continue;

                TlvBlock newBlock = SerializeProperty(val, tlvAttributes);
                if (newBlock != null)
                    block.AddChild(newBlock);
            }

            return block;
        }

        private static TlvBlock SerializeProperty(object val, params TlvAttribute[] tlvAttrs)
        {
            if (tlvAttrs.Length == 0)
                return null;

            TlvAttribute tlvAttr = tlvAttrs.First();
            // The group attribute supplies the outer tag whenever present, like the deserializer's
            // choice when several attributes are given.
            if (tlvAttrs.Any(a => a is TlvGroupAttribute))
                tlvAttr = tlvAttrs.First(a => a is TlvGroupAttribute);

            if (val == null)
            {
                if (tlvAttr.Requirement == Requirement.Mandatory)
                {
                    // A mandatory value that is missing is still written, as a block with empty
                    // data.
                    return new TlvBlock(tlvAttr.Tag, new byte[0]);
                }

                // optional or argreed doesn't need to be serialised if not filled
                return null;
            }

            switch (tlvAttr)
            {
                // this is a group
                case TlvGroupAttribute _:
                {
                    TlvAttribute otherAttr = tlvAttrs.FirstOrDefault(b => !b.Equals(tlvAttr));
                    if (Tools.IsList(val.GetType()))
                    {
                        List<TlvBlock> children = new List<TlvBlock>();
                        foreach (object element in (IList) val)
                        {
                            // if this class has an attribute that overwrites this one, set that
                            if (otherAttr != null)
                            {
                                // Each element goes into its own table-record block under the
                                // group tag, which is the shape the deserializer reads back from
                                // the group's children.
                                children.Add(new TlvBlock(Tag.Group_TableRecord,
                                    SerializeProperty(element, otherAttr)));
                            }
                            else
                            {
                                // The element class's own block tag is dropped; only its child
                                // blocks go into the record.
                                children.Add(new TlvBlock(Tag.Group_TableRecord, SerializeClass(element).GetChildren().ToList()));
                            }
                        }

                        return new TlvBlock(tlvAttr.Tag, children);
                    }

                    if (otherAttr == null)
                        return SerializeClass(val);

                    // if this class has an attribute that overwrites this one, set that
                    return SerializeProperty(val, otherAttr);
                }
                case TlvBytesAttribute _:
                    return new TlvBlock(tlvAttr.Tag, (byte[]) val);
                case TlvBCDNumberAttribute _:
                    // Size / 2 gives the BCD byte count, e.g. 12 digits become 6 bytes.
                    return new TlvBlock(tlvAttr.Tag, Conversions.UInt64ToBcd(Tools.Convert<ulong?>(val), tlvAttr.Size / 2));
                case TlvHexNumberAttribute _:
                    return new TlvBlock(tlvAttr.Tag, Conversions.UInt64ToHex(Tools.Convert<ulong?>(val), tlvAttr.Size / 2));
                case TlvBitFieldAttribute _:
                    // Bit fields are written with the hex conversion, using Size / 8 bytes.
                    return new TlvBlock(tlvAttr.Tag, Conversions.UInt64ToHex(Tools.Convert<ulong?>(val), tlvAttr.Size / 8));
                case TlvASCIIStringAttribute _:
                    return new TlvBlock(tlvAttr.Tag, Conversions.StringToBcd(Tools.Convert<string>(val)));
                case TlvDateTimeAttribute _:
                    return new TlvBlock(tlvAttr.Tag, Conversions.DateTimeToBcd(Tools.Convert<ulong?>(val)));
            }

            // An attribute type with no case here throws rather than silently dropping the
            // property.
            throw new Exception("Parsing failed");
        }
    }
}
