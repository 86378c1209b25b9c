/*
 * Stores an asset reference in JSON as one string holding the referenced id. Writing finds a
 * member called Reference by reflection and writes its value. Reading accepts only a hyphenated id
 * and builds an AssetReference from it, returning null for anything else.
 */
using System;
using System.Reflection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using MyInventory.Model.Assets;

namespace MyInventory.Model.Serializing
{
    class AssetReferenceConverter : JsonConverter
    {
        /// <summary>
        /// Lets the reflected member be read or set the same way whether it is a field or a
        /// property.
        /// </summary>
        private class MemberWrapper
        {
            public FieldInfo Field;
            public PropertyInfo Property;

            public MemberWrapper()
            {
            }

            public void SetValue(object instance, object value)
            {
                if (Field != null)
                    Field.SetValue(instance, value);
                else
                    Property.SetValue(instance, value, null);
            }

            public object GetValue(object instance)
            {
                if (Field != null)
                    return Field.GetValue(instance);
                else
                    return Property.GetValue(instance, null);
            }
        }

        public AssetReferenceConverter() : base()
        {
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            // The value's type must have a field or property called Reference. Otherwise
            // FindMember returns null and the next call throws.
            MemberWrapper member = FindMember(value.GetType(), "Reference");
            writer.WriteValue(member.GetValue(value));
        }

        /// <summary>
        /// The search ignores case and includes non-public instance members, so "reference" or a
        /// private field also matches.
        /// </summary>
        private static MemberWrapper FindMember(Type t, string name)
        {
            var members = t.GetMember(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase |
                 BindingFlags.NonPublic);
            // Returns null when nothing matches or when the first match is neither a property nor
            // a field.
            if (members == null || members.Length == 0) return null;

            MemberInfo member; PropertyInfo prop; FieldInfo field;
            // If several members match, only the first one returned is used.
            member = members[0];
            prop = member as PropertyInfo;
            if (prop == null)
            {
                field = member as FieldInfo;
                if (field == null) return null;

                return new MemberWrapper { Field = field };
            }
            else
                return new MemberWrapper { Property = prop };
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            string value = (string)reader.Value;
            Guid id;            

            // "D" accepts only the hyphenated 8-4-4-4-12 form. Braced or unhyphenated ids, null
            // and empty strings all read as null instead of throwing.
            if(!String.IsNullOrEmpty(value) && Guid.TryParseExact(value, "D", out id))
            {
                return new AssetReference(id);
            } 
            else return null;
        }

        public override bool CanConvert(Type objectType)
        {
            if (objectType == typeof(String))
                return true;
            else
                return false;
        }
    }
}
