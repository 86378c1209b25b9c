/*
 * Extension methods on XmlReader and XmlWriter that read and write numbers, identifiers, vectors,
 * quaternions and colours as XML elements. The conditional readers check the reader's current
 * element name first. When it does not match, they return a default without moving the reader, so
 * callers can read optional elements in a fixed order. Compound values are either Deep, meaning a
 * wrapper element named by the caller around X/Y/Z children, or flat, meaning sibling elements
 * whose names carry the caller's name as a prefix. A value only round-trips when reader and writer
 * use the same mode. Identifiers are written inside an inner UUID element, and the readers accept
 * either Guid or UUID as that inner element.
 */
using System;
using System.Xml;
using OpenMetaverse;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MyInventory.Model.Assets
{
    static class ExtensionMethods
    {
        /// <summary>
        /// If the reader is not on an element called name, this returns false and does not advance.
        /// Otherwise it consumes the whole element.
        /// </summary>
        public static bool ConditionalReadElementContentAsBoolean(this XmlReader reader, string name)
        {
            bool val = false;
            if (reader.Name == name)
                val = reader.ReadElementContentAsBoolean(name, String.Empty);
            return val;
        }

        /// <summary>
        /// A missing element yields 0, which callers cannot tell apart from a stored 0.
        /// </summary>
        public static int ConditionalReadElementContentAsInt(this XmlReader reader, string name)
        {
            if (reader.Name == name)
                return reader.ReadElementContentAsInt(name, String.Empty);
            else
                return 0;
        }

        public static string ConditionalReadElementString(this XmlReader reader, string name, string defaultValue)
        {
            if (reader.Name == name)
                return reader.ReadElementString(name);
            else
                return defaultValue;
        }


        /// <summary>
        /// Expects &lt;name&gt;&lt;UUID&gt;text&lt;/UUID&gt;&lt;/name&gt;, or the same with an
        /// inner Guid element. Unlike the conditional readers, ReadStartElement throws if the
        /// reader is not on name.
        /// </summary>
        public static UUID ReadUUID(this XmlReader reader, string name)
        {
            reader.ReadStartElement(name);
            UUID id;

            // Any inner element not named Guid is read as UUID, so any other name makes
            // ReadElementString throw.
            string uuidNodeName = (reader.Name == "Guid") ? "Guid" : "UUID";

            UUID.TryParse(reader.ReadElementString(uuidNodeName), out id);

            reader.ReadEndElement(); // name
            return id;
        }

        /// <summary>
        /// Same layout as ReadUUID. Unparseable text leaves id as Guid.Empty, because that is what
        /// Guid.TryParse yields on failure.
        /// </summary>
        public static System.Guid ReadGuid(this XmlReader reader, string name)
        {
            reader.ReadStartElement(name);
            Guid id;

            string uuidNodeName = (reader.Name == "Guid") ? "Guid" : "UUID";

            Guid.TryParse(reader.ReadElementString(uuidNodeName), out id);

            reader.ReadEndElement(); // name
            return id;
        }

        /// <summary>
        /// An absent element gives Vector3.Zero. A present one is always read in Deep mode.
        /// </summary>
        public static Vector3 ConditionalReadVector(this XmlReader reader, string name)
        {
            if (reader.Name == name)
                return reader.ReadVector(name, CompoundElement.Deep);
            else
                return OpenMetaverse.Vector3.Zero;
        }

        public static Vector3 ReadVector(this XmlReader reader, string name,
            CompoundElement mode = CompoundElement.Deep)
        {
            // Only Deep gets the wrapper element; any other mode reads flat siblings. For example,
            // name "Scale" reads ScaleX, ScaleY and ScaleZ.
            string prefix = (mode == CompoundElement.Deep) ? String.Empty : name;

            if (mode == CompoundElement.Deep)
                reader.ReadStartElement(name);

            Vector3 vec;
            // Components must appear in X, Y, Z order, because each read expects the next element
            // by name.
            vec.X = reader.ReadElementContentAsFloat(prefix + "X", String.Empty);
            vec.Y = reader.ReadElementContentAsFloat(prefix + "Y", String.Empty);
            vec.Z = reader.ReadElementContentAsFloat(prefix + "Z", String.Empty);

            if (mode == CompoundElement.Deep)
                reader.ReadEndElement(); // name

            return vec;
        }

        /// <summary>
        /// Always in Deep form, with W read last, matching the Quaternion writer.
        /// </summary>
        public static Quaternion ReadQuaternion(this XmlReader reader, string name)
        {
            reader.ReadStartElement(name);
            Quaternion rot;
            rot.X = reader.ReadElementContentAsFloat("X", String.Empty);
            rot.Y = reader.ReadElementContentAsFloat("Y", String.Empty);
            rot.Z = reader.ReadElementContentAsFloat("Z", String.Empty);
            rot.W = reader.ReadElementContentAsFloat("W", String.Empty);
            reader.ReadEndElement(); // name

            return rot;
        }

        public static Color4 ReadColor(this XmlReader reader, string name,
            CompoundElement mode = CompoundElement.Deep)
        {
            // Follows the same Deep/flat rules as ReadVector, in R, G, B, A order.
            string prefix = (mode == CompoundElement.Deep) ? String.Empty : name;

            if (mode == CompoundElement.Deep)
                reader.ReadStartElement(name);
            Color4 color;
            color.R = reader.ReadElementContentAsFloat(prefix + "R", String.Empty);
            color.G = reader.ReadElementContentAsFloat(prefix + "G", String.Empty);
            color.B = reader.ReadElementContentAsFloat(prefix + "B", String.Empty);
            color.A = reader.ReadElementContentAsFloat(prefix + "A", String.Empty);
            if (mode == CompoundElement.Deep)
                reader.ReadEndElement(); // name

            return color;
        }

        /// <summary>
        /// Empty content decodes to a zero-length array, which is turned into null, so a missing
        /// element and an empty one look the same. Malformed base64 makes Convert.FromBase64String
        /// throw.
        /// </summary>
        public static byte[] ConditionalReadBase64(this XmlReader reader, string name)
        {
            byte[] data = null;
            if (reader.Name == name)
                data = Convert.FromBase64String(reader.ReadElementString(name));
            return (data != null && data.Length > 0) ? data : null;
        }



        /// <summary>
        /// Writes the value's decimal text, e.g. 200 becomes &lt;name&gt;200&lt;/name&gt;.
        /// </summary>
        public static void WriteValue(this XmlWriter writer, string name, byte value)
        {
            writer.WriteStartElement(name);
            writer.WriteValue(value.ToString());
            writer.WriteEndElement();
        }

        public static void WriteValue(this XmlWriter writer, string name, uint value)
        {
            writer.WriteStartElement(name);
            writer.WriteValue(value.ToString());
            writer.WriteEndElement();
        }

        /// <summary>
        /// This is the fallback when no more specific overload matches the static type. A null
        /// value writes an empty element, and anything else goes to XmlWriter.WriteValue(object).
        /// </summary>
        public static void WriteValue<T>(this XmlWriter writer, string name, T value)
        {
            writer.WriteStartElement(name);
            if (value != null) writer.WriteValue(value);
            writer.WriteEndElement();
        }

        /// <summary>
        /// Shares the Guid format so UUID and Guid values are written identically.
        /// </summary>
        public static void WriteValue(this XmlWriter writer, string name, UUID value)
        {
            WriteValue(writer, name, value.Guid);
        }

        /// <summary>
        /// Writes the nested form that ReadUUID and ReadGuid expect. Guid.ToString uses the
        /// hyphenated 8-4-4-4-12 form.
        /// </summary>
        public static void WriteValue(this XmlWriter writer, string name, Guid value)
        {
            writer.WriteStartElement(name);
            writer.WriteStartElement("UUID");
            writer.WriteValue(value.ToString());
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public static void WriteValue(this XmlWriter writer, string name, OpenMetaverse.Vector3 value)
        {
            WriteValue(writer, name, value, CompoundElement.Deep);
        }

        /// <summary>
        /// Layout mirrors ReadVector: the wrapper element only in Deep mode, and prefixed names
        /// otherwise.
        /// </summary>
        public static void WriteValue(this XmlWriter writer, string name, OpenMetaverse.Vector3 value,
            CompoundElement mode)
        {
            string prefix = (mode == CompoundElement.Deep) ? String.Empty : name;

            if (mode == CompoundElement.Deep) writer.WriteStartElement(name);
            writer.WriteStartElement(prefix + "X");
            writer.WriteValue(value.X);
            writer.WriteEndElement();
            writer.WriteStartElement(prefix + "Y");
            writer.WriteValue(value.Y);
            writer.WriteEndElement();
            writer.WriteStartElement(prefix + "Z");
            writer.WriteValue(value.Z);
            writer.WriteEndElement();
            if (mode == CompoundElement.Deep) writer.WriteEndElement();
        }

        public static void WriteValue(this XmlWriter writer, string name, OpenMetaverse.Quaternion value)
        {
            // If all four components are within 0.0001 of zero, the value is swapped for the
            // identity (0,0,0,1) and a console line is printed. For example, (0,0,0,0.00005) is
            // written as (0,0,0,1), so what is written can differ from the input.
            if(Math.Abs(value.X) <= 0.0001f && Math.Abs(value.Y) <= 0.0001f && Math.Abs(value.Z) <= 0.0001f && Math.Abs(value.W) <= 0.0001f)
            {
                Console.WriteLine("Null Quaternion encontered");
                value = Quaternion.Identity;

            }
            writer.WriteStartElement(name);
            writer.WriteStartElement("X");
            writer.WriteValue(value.X);
            writer.WriteEndElement();
            writer.WriteStartElement("Y");
            writer.WriteValue(value.Y);
            writer.WriteEndElement();
            writer.WriteStartElement("Z");
            writer.WriteValue(value.Z);
            writer.WriteEndElement();
            writer.WriteStartElement("W");
            writer.WriteValue(value.W);
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        public static void WriteValue(this XmlWriter writer, string name, OpenMetaverse.Color4 value)
        {
            WriteValue(writer, name, value, CompoundElement.Deep);
        }

        /// <summary>
        /// Same Deep/flat layout as the Vector3 writer, with R, G, B, A children.
        /// </summary>
        public static void WriteValue(this XmlWriter writer, string name, OpenMetaverse.Color4 value,
            CompoundElement mode)
        {
            string prefix = (mode == CompoundElement.Deep) ? String.Empty : name;

            if (mode == CompoundElement.Deep) writer.WriteStartElement(name);
            writer.WriteStartElement(prefix + "R");
            writer.WriteValue(value.R);
            writer.WriteEndElement();
            writer.WriteStartElement(prefix + "G");
            writer.WriteValue(value.G);
            writer.WriteEndElement();
            writer.WriteStartElement(prefix + "B");
            writer.WriteValue(value.B);
            writer.WriteEndElement();
            writer.WriteStartElement(prefix + "A");
            writer.WriteValue(value.A);
            writer.WriteEndElement();
            if (mode == CompoundElement.Deep) writer.WriteEndElement();
        }
    }
}
