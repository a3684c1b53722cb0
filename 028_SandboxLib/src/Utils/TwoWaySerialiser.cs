/*
 * Writes an object graph to XML through reflection and reads it back. Each type gets its own
 * TwoWaySerialiser<T>, built on demand and cached by the serialiser that needs it. The static To*
 * methods yield XML nodes for one member, and the From* methods read one member back. Both choose
 * a path by the member's type: enum, primitive or string, array, IEnumerable<T>, or an object
 * whose public fields, properties and events are visited recursively. A type implementing
 * ICustomisedTwoWaySerialiser can route named members through other save/load pairs, such as
 * attributes, flattening or ignoring. Collection items and root elements are named by their
 * lowercased runtime type name and resolved back to types by that name on load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;
using Microsoft.Xna.Framework;
using System.Xml.Linq;
using System.Reflection;

using Sandbox.Utilities;
using SandboxLib.Foundations;

namespace SandboxLib.Utils {
    /// <summary>
    /// TIn fixes the root type for FromElement and FromFile, and which converter table the
    /// constructor gathers. The static helpers take the serialiser explicitly, so one class serves
    /// every type.
    /// </summary>
    public class TwoWaySerialiser<TIn> : INonGenericTwoWaySerialiser {
        /// <summary>
        /// This property is static per closed generic type, so each TwoWaySerialiser&lt;T&gt; has
        /// its own copy, and GetOrAddSerialiser copies it across. It maps a class name to the type
        /// GetTypeFromName returns before that method scans assemblies.
        /// </summary>
        public static Dictionary<string, Type> NamespaceHintsToResolveTypeNamesFrom { get; set; }
        /// <summary>
        /// ToFile and FromFile set this, and GetOrAddSerialiser hands it to child serialisers when
        /// it creates them. A child that is already cached keeps the path it was created with.
        /// </summary>
        public string DocumentPath { get; set; }
        /// <summary>
        /// Holds child serialisers keyed by member or item type. Each serialiser owns its cache, so
        /// a newly built child starts with an empty one.
        /// </summary>
        public Dictionary<Type, INonGenericTwoWaySerialiser> SerialiserCache { get; set; }
        /// <summary>
        /// Maps a member name (Col1) to a save converter (Col2) and a load converter (Col3). It is
        /// used when TIn's own members are written or read.
        /// </summary>
        public Table<string, ToXmlMethod, FromXmlMethod> TInPropertiesCustomConverterTable { get; set; }

        public TwoWaySerialiser() {
            this.SerialiserCache = new Dictionary<Type, INonGenericTwoWaySerialiser>();
            this.TInPropertiesCustomConverterTable = new Table<string, ToXmlMethod, FromXmlMethod>();
            // Walks from TIn up through its base classes. GetInterfaces also reports inherited
            // interfaces, so each level from TIn up to the implementing class passes the check.
            // Any public static GetCustomTwoWaySerialiserTable found on a level is invoked with no
            // arguments.
            for (var serialiserType = typeof(TIn) ; serialiserType != null ; serialiserType = serialiserType.BaseType) {
                if (serialiserType.GetInterfaces().Any(i => i == typeof(ICustomisedTwoWaySerialiser))) {
                    var converterTable = serialiserType.GetMethod("GetCustomTwoWaySerialiserTable", BindingFlags.Static | BindingFlags.Public)?.Invoke(null, null) as Table<string, ToXmlMethod, FromXmlMethod>;
                    if (converterTable != null) {
                        foreach (var entry in converterTable) {
                            // Derived levels are visited first. When two levels register the same
                            // member name, the most derived row is kept and later ones are
                            // skipped.
                            if (this.TInPropertiesCustomConverterTable.FirstOrDefault(row => row.Col1 == entry.Col1) == null) {
                                this.TInPropertiesCustomConverterTable.Add(entry.Col1, entry.Col2, entry.Col3);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// DocumentPath is set before conversion so any child serialiser created during this save
        /// inherits it.
        /// </summary>
        public void ToFile(string path, TIn TInInstance) {
            this.DocumentPath = path;
            this.ToElement(TInInstance).Save(path);
        }

        /// <summary>
        /// The root element is read as TIn, or as a type derived from TIn when the root's name
        /// resolves to one.
        /// </summary>
        public TIn FromFile(string path) {
            this.DocumentPath = path;
            var document = XDocument.Load(path);
            return this.FromElement(document.Root);
        }

        /// <summary>
        /// Wraps the object as a root member named after its runtime type, so a Circle instance
        /// becomes &lt;circle&gt;. A non-null value yields exactly one element, which Single
        /// unpacks.
        /// </summary>
        public XElement ToElement(object TInInstance) {
            var type = TInInstance.GetType();
            return (XElement)ToElement(this, new UsefulMemberInfo { Name = type.Name, Type = type, Value = TInInstance }).Single();
        }

        /// <summary>
        /// Uses the same wrapping as ToElement, but the attribute is named from the runtime type
        /// name.
        /// </summary>
        public XAttribute ToAttribute(object TInInstance) {
            var type = TInInstance.GetType();
            return (XAttribute)ToAttribute(this, new UsefulMemberInfo { Name = type.Name, Type = type, Value = TInInstance }).Single();
        }

        public TIn FromElement(XElement element) {
            var type = typeof(TIn);
            // Root names are written lowercased. For TIn Shape and a saved Circle, the root is
            // <circle>: "Shape" differs, GetTypeFromName("circle") finds Circle, and Circle is
            // used because it is assignable to Shape. A name that resolves to nothing, or to an
            // unrelated type, leaves type as TIn.
            if (type.Name != element.Name.LocalName) {
                var namedType = GetTypeFromName(element.Name.LocalName);
                if (namedType != null && typeof(TIn).IsAssignableFrom(namedType)) {
                    type = namedType;
                }
            }
            object instance;
            // With isRoot true, the static FromElement reads this element itself rather than
            // searching its children. The cached serialiser for the chosen type is passed, so that
            // type's converter table governs its members.
            var succeeded = FromElement(GetOrAddSerialiser(type, this), element, new UsefulMemberInfo { Name = type.Name, Type = type }, true, out instance);
            if (succeeded) {
                return (TIn)instance;
            }
            return default(TIn);
        }

        /// <summary>
        /// This is an instance method so the member is converted through its own type's serialiser.
        /// That serialiser is passed as the first argument, so members nested inside use its
        /// converter table. Without a custom converter the member is written as an element.
        /// </summary>
        public IEnumerable<XObject> MemberConversionToFile(UsefulMemberInfo member, ToXmlMethod memberCustomConverter=null) {
            var converter = memberCustomConverter ?? ToElement;
            foreach (var obj in converter(this, member)) {
                yield return obj;
            }
        }

        /// <summary>
        /// This is the load-side counterpart and defaults to FromElement. The returned flag tells
        /// the caller whether to assign createdInstance to the member.
        /// </summary>
        public bool MemberConversionFromFile(XElement parentObject, UsefulMemberInfo member, bool isRoot, out object createdInstance, FromXmlMethod memberCustomConverter=null) {
            var converter = memberCustomConverter ?? FromElement;
            return converter(this, parentObject, member, isRoot, out createdInstance);
        }

        /// <summary>
        /// Builds the XML for one member, named by the member name lowercased. String is tested
        /// with the primitives before the IEnumerable&lt;T&gt; test; since string implements
        /// IEnumerable&lt;char&gt;, reordering would write it as a list of characters.
        /// </summary>
        public static IEnumerable<XObject> ToElement(INonGenericTwoWaySerialiser serialiser, UsefulMemberInfo usefulMemberInfo) {
            // A null value, an event among them, is left out as ToAttribute leaves it out; on
            // load the missing element leaves the member untouched.
            if (usefulMemberInfo.Value == null) {
                yield break;
            }
            if (usefulMemberInfo.Type.IsEnum) {
                // An enum is written by name: a member Facing holding Left gives
                // <facing>Left</facing>.
                var element = new XElement(XName.Get(usefulMemberInfo.Name.ToLower()), usefulMemberInfo.Value.ToString());
                yield return element;
            } else if (usefulMemberInfo.Type.IsPrimitive || usefulMemberInfo.Type == typeof(string)) {
                var element = new XElement(XName.Get(usefulMemberInfo.Name.ToLower()), usefulMemberInfo.Value.ToString());
                yield return element;
            } else if (usefulMemberInfo.Type.IsArray) {
                var element = new XElement(XName.Get(usefulMemberInfo.Name.ToLower()));
                var array = (Array)usefulMemberInfo.Value;
                // Each item becomes a root-style element named by its own runtime type, so a mixed
                // array keeps each item's concrete type for loading.
                foreach (var childObject in array) {
                    var childElement = GetOrAddSerialiser(childObject.GetType(), serialiser).ToElement(childObject);
                    element.Add(childElement);
                }
                yield return element;
            } else if (usefulMemberInfo.Type.GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))) {
                var element = new XElement(XName.Get(usefulMemberInfo.Name.ToLower()));
                var list = (IEnumerable)usefulMemberInfo.Value;
                foreach (var childObject in list) {
                    var childElement = GetOrAddSerialiser(childObject.GetType(), serialiser).ToElement(childObject);
                    element.Add(childElement);
                }
                yield return element;
            } else {
                var element = new XElement(XName.Get(usefulMemberInfo.Name.ToLower()));
                var instance = usefulMemberInfo.Value;
                // Reads the instance's public fields, properties and events with their current
                // values, passing no parent info.
                var serialisableMembers = GetUsefulXmlSerialisableMembers(instance, null);
                foreach (var member in serialisableMembers) {
                    var memberSerialiser = GetOrAddSerialiser(member.Type, serialiser); // recursive call the serialiser
                    // The table belongs to the serialiser for the object whose members are being
                    // written. A type's custom converters therefore apply to its own members,
                    // looked up by member name.
                    var memberCustomConverter = serialiser.TInPropertiesCustomConverterTable?.Col2(member.Name).SingleOrDefault();
                    // A converter may yield attributes, several elements or nothing, and
                    // everything it yields is added to this element.
                    foreach (var obj in memberSerialiser.MemberConversionToFile(member, memberCustomConverter)) {
                        element.Add(obj);
                    }
                }
                yield return element;
            }
        }

        /// <summary>
        /// Writes a member as one attribute on its parent. Unlike ToElement, it also skips a value
        /// type equal to its default, such as an int 0 or a false bool. On load, FindAttribute then
        /// finds nothing and the member keeps its current value.
        /// </summary>
        public static IEnumerable<XObject> ToAttribute(INonGenericTwoWaySerialiser serialiser, UsefulMemberInfo usefulMemberInfo) {
            if (usefulMemberInfo.Value == null || (usefulMemberInfo.Type.IsValueType && usefulMemberInfo.Value.Equals(Activator.CreateInstance(usefulMemberInfo.Type)))) {
                yield break;
            }
            if (usefulMemberInfo.Type.IsEnum) {
                var attribute = new XAttribute(XName.Get(usefulMemberInfo.Name.ToLower()), usefulMemberInfo.Value.ToString());
                yield return attribute;
            } else if (usefulMemberInfo.Type.IsPrimitive || usefulMemberInfo.Type == typeof(string)) {
                var attribute = new XAttribute(XName.Get(usefulMemberInfo.Name.ToLower()), usefulMemberInfo.Value.ToString());
                yield return attribute;
            } else if (usefulMemberInfo.Type.IsArray) {
                throw new NotSupportedException();
            } else if (usefulMemberInfo.Type.GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))) {
                throw new NotSupportedException();
            } else {
                // Other types are written as comma-separated values of their public members. A
                // struct with public fields X = 3 and Y = 4 gives "3, 4", which FromAttribute
                // splits back by position. This name keeps the member's case, which
                // FindAttribute's case-insensitive match accepts.
                var attribute = new XAttribute(XName.Get(usefulMemberInfo.Name), ToCSV(usefulMemberInfo.Value, usefulMemberInfo).Value);
                yield return attribute;
            }
        }

        /// <summary>
        /// Writes a member's content directly into the parent element, with no wrapper named after
        /// the member; FromFlatten reads it back from the parent itself. Enums, primitives, null
        /// and default-valued structs write nothing.
        /// </summary>
        public static IEnumerable<XObject> ToFlatten(INonGenericTwoWaySerialiser serialiser, UsefulMemberInfo usefulMemberInfo) {
            if (usefulMemberInfo.Value == null || (usefulMemberInfo.Type.IsValueType && usefulMemberInfo.Value.Equals(Activator.CreateInstance(usefulMemberInfo.Type)))) {
                yield break;
            }
            if (usefulMemberInfo.Type.IsEnum || usefulMemberInfo.Type.IsPrimitive) { yield break; }
            // Collection items become direct children of the parent, each named by its runtime
            // type.
            if (usefulMemberInfo.Type.IsArray) {
                var array = (Array)usefulMemberInfo.Value;
                foreach (var childObject in array) {
                    var childElement = GetOrAddSerialiser(childObject.GetType(), serialiser).ToElement(childObject);
                    yield return childElement;
                }
            } else if (usefulMemberInfo.Type.GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))) {
                var list = (IEnumerable)usefulMemberInfo.Value;
                foreach (var childObject in list) {
                    var childElement = GetOrAddSerialiser(childObject.GetType(), serialiser).ToElement(childObject);
                    yield return childElement;
                }
            } else {
                // The object is first serialised to a temporary element by its own serialiser.
                // That element's attributes and children are then yielded so they land on the
                // parent, and the temporary element itself is dropped.
                var memberSerialiser = GetOrAddSerialiser(usefulMemberInfo.Type, serialiser);
                var memberElement = memberSerialiser.ToElement(usefulMemberInfo.Value);
                foreach (var attribute in memberElement.Attributes()) { yield return attribute; }
                foreach (var element in memberElement.Elements()) { yield return element; }
            }
        }

        /// <summary>
        /// Writes nothing, so the member is absent from the file; this pairs with FromIgnore.
        /// </summary>
        public static IEnumerable<XObject> ToIgnore(INonGenericTwoWaySerialiser serialiser, UsefulMemberInfo usefulMemberInfo) {
            yield break;
        }

        /// <summary>
        /// Joins the ToString of every public field, property and event value, in reflection order,
        /// with ", ", the separator FromCSV splits on.
        /// </summary>
        public static XText ToCSV(object instance, UsefulMemberInfo parentUsefulMember) {
            var serialisableMembers = GetUsefulXmlSerialisableMembers(instance, parentUsefulMember);
            var values = serialisableMembers.Select(m => m.Value.ToString());
            return new XText(string.Join(", ", values));
        }

        /// <summary>
        /// Named colours are written by their ColorLookup name. An unnamed colour with R 255, G
        /// 128, B 0 and A 255 becomes #FF8000FF.
        /// </summary>
        public static XText ToColourText(object instance) {
            var color = (Color)instance;
            var colorName = ColorLookup.FromColor(color);
            if (colorName != null) {
                return new XText(colorName);
            } else {
                // Unnamed colours are written as RRGGBBAA hex, the order FromColourText reads.
                return new XText("#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2") + color.A.ToString("X2"));
            }
        }

        /// <summary>
        /// Reads one member back, either from parentElement itself when isRoot or from the child
        /// whose name matches the member name case-insensitively. A missing element returns false
        /// with a null instance, so the caller leaves the member as it was.
        /// </summary>
        public static bool FromElement(INonGenericTwoWaySerialiser serialiser, XElement parentElement, UsefulMemberInfo usefulMember, bool isRoot, out object createdInstance) {
            var element = isRoot ? parentElement : FindElement(parentElement, usefulMember);
            if (element == null) {
                createdInstance = null;
                return false;
            }
            var type = usefulMember.Type;
            // Returns false when an existing instance (not a struct's boxed copy) was populated in
            // place so the caller does not assign it again; for get-only collection properties this
            // is what makes loading work.
            var doWeNeedInstanceSetting = true;
            if (type.IsEnum) {
                // Parsing ignores case, so "left" and "Left" give the same enum value.
                var instance = Enum.Parse(type, element.Value, true);
                createdInstance = instance;
            } else if (type.IsPrimitive || type == typeof(string)) {
                // String is handled here, ahead of the IEnumerable<T> test it would otherwise
                // match. Convert.ChangeType parses the element text into the target type.
                var instance = Convert.ChangeType(element.Value, type);
                createdInstance = instance;
            } else if (type.IsArray) {
                throw new Exception();
            } else if (type.GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))) {
                // An existing collection, such as one created by the owner's constructor, is
                // filled in place. Items are added rather than replaced, so anything already in it
                // remains.
                var instance = usefulMember.Value;
                if (instance != null) {
                    doWeNeedInstanceSetting = false;
                } else {
                    instance = Activator.CreateInstance(type);
                }
                // An item is added only if its element name resolves to a type assignable to the
                // collection's item type, such as <circle> into a List<Shape>. Unknown names and
                // unrelated types are skipped.
                var elementType = GetEnumerableElementType(type);
                foreach (var child in element.Elements()) {
                    var childType = GetTypeFromName(child.Name.LocalName);
                    if (childType == null || !elementType.IsAssignableFrom(childType)) {
                        continue;
                    }
                    var memberSerialiser = GetOrAddSerialiser(childType, serialiser); // recursive call the serialiser
                    object childInstance;
                    // Each item element is read as a root, because the item's data sits inside its
                    // own element.
                    var succeeded = memberSerialiser.MemberConversionFromFile(child, new UsefulMemberInfo { Name = child.Name.LocalName, Type = childType }, isRoot: true, createdInstance: out childInstance, memberCustomConverter: null);
                    if (succeeded) {
                        ((dynamic)instance).Add((dynamic)childInstance);
                    }
                }
                createdInstance = instance;
            } else {
                // The member's current value is reused when present, so defaults the owner set
                // survive for members missing from the file.
                var instance = usefulMember.Value;
                if (instance != null) {
                    // A struct member's value is a boxed copy, so once filled it must be assigned.
                    doWeNeedInstanceSetting = type.IsValueType;
                } else {
                    instance = Activator.CreateInstance(type);
                }
                // Each child member records this member as its Parent.
                var serialisableMembers = GetUsefulXmlSerialisableMembers(instance, usefulMember);
                foreach (var member in serialisableMembers) {
                    var memberSerialiser = GetOrAddSerialiser(member.Type, serialiser); // recursive call the serialiser
                    // Load converters come from Col3 of the same row whose Col2 was used on save,
                    // so each member is read the way it was written.
                    var memberCustomConverter = serialiser.TInPropertiesCustomConverterTable?.Col3(member.Name).SingleOrDefault();
                    object memberInstance;
                    var succeeded = memberSerialiser.MemberConversionFromFile(element, member, false, out memberInstance, memberCustomConverter);
                    if (succeeded) {
                        // Assignment happens only on true. A missing element, or a class instance
                        // or collection filled in place, leaves the member's current reference
                        // untouched.
                        member.SetValue(memberInstance);
                    }
                }
                createdInstance = instance;
            }
            return doWeNeedInstanceSetting;
        }

        /// <summary>
        /// Reads a member from an attribute of parentElement, ignoring isRoot. For object types it
        /// always builds a new instance rather than filling the member's current value.
        /// </summary>
        public static bool FromAttribute(INonGenericTwoWaySerialiser serialiser, XElement parentElement, UsefulMemberInfo usefulMember, bool isRoot, out object createdInstance) {
            var attribute = FindAttribute(parentElement, usefulMember);
            if (attribute == null) {
                createdInstance = null;
                return false;
            }
            var doWeNeedInstanceSetting = true;
            if (usefulMember.Type.IsEnum) {
                var instance = Enum.Parse(usefulMember.Type, attribute.Value, true);
                createdInstance = instance;
            } else if (usefulMember.Type.IsPrimitive || usefulMember.Type == typeof(string)) {
                var instance = Convert.ChangeType(attribute.Value, usefulMember.Type);
                createdInstance = instance;
            } else if (usefulMember.Type.IsArray) {
                throw new Exception();
            } else if (usefulMember.Type.GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))) {
                throw new Exception();
            } else {
                var instance = Activator.CreateInstance(usefulMember.Type);
                // Values pair with public members by position: "3, 4" with fields X and Y sets X
                // to 3 and Y to 4. A value that fails to convert or set is skipped, and the loop
                // stops when the values run out.
                var csv = FromCSV(attribute.Value);
                var i = 0;
                foreach (var member in GetUsefulXmlSerialisableMembers(instance, usefulMember.Parent)) {
                    try {
                    member.SetValue(Convert.ChangeType(csv[i], member.Type));
                    } catch { }
                    i += 1;
                    if (i >= csv.Length) { break; }
                }
                createdInstance = instance;
            }
            return doWeNeedInstanceSetting;
        }

        /// <summary>
        /// This is the counterpart of ToFlatten and reads from parentElement itself, where the
        /// content was written. Enum and primitive members return false and keep their value,
        /// matching ToFlatten writing nothing for them.
        /// </summary>
        public static bool FromFlatten(INonGenericTwoWaySerialiser serialiser, XElement parentElement, UsefulMemberInfo usefulMember, bool isRoot, out object createdInstance) {
            var element = parentElement;
            if (element == null) {
                createdInstance = null;
                return false;
            }
            var type = usefulMember.Type;
            var doWeNeedInstanceSetting = true;
            if (type.IsEnum) {
                createdInstance = null;
                return false;
            } else if (type.IsPrimitive) {
                createdInstance = null;
                return false;
            } else if (type.IsArray) {
                throw new Exception();
            } else if (type.GetInterfaces().Any(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>))) {
                var instance = usefulMember.Value;
                if (instance != null) {
                    doWeNeedInstanceSetting = false;
                } else {
                    instance = Activator.CreateInstance(type);
                }
                // The item type is the first generic argument of the member type itself, such as
                // Shape for List<Shape>.
                var childObjectType = type.GetGenericArguments()[0];
                // Every child of the parent is tried, including elements written for the owner's
                // other members. Only those whose named type is the item type, or a class derived
                // from it, are added.
                foreach (var child in element.Elements()) {
                    var childType = GetTypeFromName(child.Name.LocalName);
                    if (HasBaseType(childType, childObjectType)) {
                        var memberSerialiser = GetOrAddSerialiser(childType, serialiser); // recursive call the serialiser
                        object childInstance;
                        var succeeded = memberSerialiser.MemberConversionFromFile(child, new UsefulMemberInfo { Name = child.Name.LocalName, Type = childType }, isRoot: true, createdInstance: out childInstance, memberCustomConverter: null);
                        if (succeeded) {
                            ((dynamic)instance).Add((dynamic)childInstance);
                        }
                    }
                }
                createdInstance = instance;
            } else {
                var instance = usefulMember.Value;
                if (instance != null) {
                    doWeNeedInstanceSetting = type.IsValueType;
                } else {
                    instance = Activator.CreateInstance(type);
                }
                var serialisableMembers = GetUsefulXmlSerialisableMembers(instance, usefulMember);
                // Members are looked up among the parent's own attributes and children, where
                // ToFlatten placed them.
                foreach (var member in serialisableMembers) {
                    var memberSerialiser = GetOrAddSerialiser(member.Type, serialiser); // recursive call the serialiser
                    var memberCustomConverter = serialiser.TInPropertiesCustomConverterTable?.Col3(member.Name).SingleOrDefault();
                    object memberInstance;
                    var succeeded = memberSerialiser.MemberConversionFromFile(element, member, false, out memberInstance, memberCustomConverter);
                    if (succeeded) {
                        member.SetValue(memberInstance);
                    }
                }
                createdInstance = instance;
            }
            return doWeNeedInstanceSetting;
        }

        /// <summary>
        /// Reports false so the member keeps whatever value it already has.
        /// </summary>
        public static bool FromIgnore(INonGenericTwoWaySerialiser serialiser, XElement parentElement, UsefulMemberInfo usefulMember, bool isRoot, out object createdInstance) {
            createdInstance = false;
            return false;
        }

        /// <summary>
        /// Returns T when type is IEnumerable&lt;T&gt; itself, otherwise the T of the first
        /// IEnumerable&lt;&gt; interface found (Shape for List&lt;Shape&gt;). Returns object when
        /// there is none.
        /// </summary>
        static Type GetEnumerableElementType(Type type) {
            var enumerable = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>)
                ? type
                : type.GetInterfaces().FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>));
            return enumerable?.GetGenericArguments()[0] ?? typeof(object);
        }

        /// <summary>
        /// Follows BaseType only, so it matches the type itself or a base class, never an
        /// interface. A null type returns false.
        /// </summary>
        static bool HasBaseType(Type type, Type baseType) {
            for (var t = type; t != null; t = t.BaseType) {
                if (t == baseType) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Splits on the exact ", " that ToCSV writes, so "3,4" without the space stays one value.
        /// </summary>
        public static string[] FromCSV(string text) {
            return text.Split(new [] { ", " }, StringSplitOptions.None);
        }

        /// <summary>
        /// A known colour name takes priority. Otherwise a leading # is read as RR, GG, BB and AA
        /// hex pairs, ending at the first space, and text without # gives white.
        /// </summary>
        public static Color FromColourText(string text) {
            var namedColor = ColorLookup.FromNameNullable(text);
            if (namedColor != null) {
                return namedColor.Value;
            }
            // Channels missing from a short hex string keep white's 255. So #FF8000 gives 255,
            // 128, 0 with alpha 255, and #80 gives 128, 255, 255, 255.
            var color = Color.White;
            if (text.StartsWith("#")) {
                var hex = text.Substring(1).Split(' ')[0];
                if (hex.Length >= 2) {
                    color.R = byte.Parse(hex.Substring(0, 2), System.Globalization.NumberStyles.HexNumber);
                }
                if (hex.Length >= 4) {
                    color.G = byte.Parse(hex.Substring(2, 2), System.Globalization.NumberStyles.HexNumber);
                }
                if (hex.Length >= 6) {
                    color.B = byte.Parse(hex.Substring(4, 2), System.Globalization.NumberStyles.HexNumber);
                }
                if (hex.Length >= 8) {
                    color.A = byte.Parse(hex.Substring(6, 2), System.Globalization.NumberStyles.HexNumber);
                } else {
                    color.A = 255;
                }
            }
            return color;
        }

        /// <summary>
        /// Returns the first child whose name matches case-insensitively, so lowercased names from
        /// saving still find their members; among duplicates the first wins.
        /// </summary>
        public static XElement FindElement(XElement parentElement, UsefulMemberInfo usefulMember) {
            foreach (var element in parentElement.Elements()) {
                if (element.Name.LocalName.Equals(usefulMember.Name, StringComparison.OrdinalIgnoreCase)) {
                    return element;
                }
            }
            return null;
        }

        /// <summary>
        /// Matches attributes the same way FindElement matches child elements.
        /// </summary>
        public static XAttribute FindAttribute(XElement parentElement, UsefulMemberInfo usefulMember) {
            foreach (var attribute in parentElement.Attributes()) {
                if (attribute.Name.LocalName.Equals(usefulMember.Name, StringComparison.OrdinalIgnoreCase)) {
                    return attribute;
                }
            }
            return null;
        }

        /// <summary>
        /// Takes public instance fields, properties and events, skipping any marked [XmlIgnore];
        /// methods, constructors and nested types are excluded. Read-only properties are included,
        /// which is what lets get-only collections be filled in place.
        /// </summary>
        static IEnumerable<MemberInfo> GetXmlSerialisableMembers(object instance) {
            return instance.GetType().GetMembers(BindingFlags.Public | BindingFlags.Instance).Where(p => (p is FieldInfo || p is PropertyInfo || p is EventInfo) && !p.CustomAttributes.Any(a => a.AttributeType == typeof(System.Xml.Serialization.XmlIgnoreAttribute)));
        }

        /// <summary>
        /// Wraps each member with its current value read from instance and the given parent.
        /// </summary>
        static IEnumerable<UsefulMemberInfo> GetUsefulXmlSerialisableMembers(object instance, UsefulMemberInfo parentUsefulMember) {
            return GetXmlSerialisableMembers(instance).Select(m => GetUsefulInfo(instance, parentUsefulMember, m));
        }

        /// <summary>
        /// Returns the passed serialiser's cached child for type, or builds
        /// TwoWaySerialiser&lt;type&gt; by reflection. Statics are per closed generic type, so the
        /// name hints are copied into the new type's static property, and DocumentPath is copied to
        /// the new instance.
        /// </summary>
        public static INonGenericTwoWaySerialiser GetOrAddSerialiser(Type type, INonGenericTwoWaySerialiser serialiser) {
            INonGenericTwoWaySerialiser memberSerialiser = serialiser.SerialiserCache.LookupOrDefault(type);
            if (memberSerialiser == null) {
                var constructedTType = typeof(TwoWaySerialiser<>).MakeGenericType(type);
                memberSerialiser = (INonGenericTwoWaySerialiser)Activator.CreateInstance(constructedTType);
                constructedTType.GetProperty("NamespaceHintsToResolveTypeNamesFrom").SetValue(null, TwoWaySerialiser<TIn>.NamespaceHintsToResolveTypeNamesFrom);
                constructedTType.GetProperty("DocumentPath").SetValue(memberSerialiser, serialiser.DocumentPath);
                serialiser.SerialiserCache.Add(type, memberSerialiser);
            }
            return memberSerialiser;
        }

        /// <summary>
        /// Type is the declared member type, not the runtime type of Value, so ToElement and
        /// FromElement choose their branch from the declaration.
        /// </summary>
        public static UsefulMemberInfo GetUsefulInfo(object instance, UsefulMemberInfo parentUsefulMember, MemberInfo member) {
            var usefulMember = new UsefulMemberInfo { Instance = instance, Parent = parentUsefulMember, Member = member };
            if (member is FieldInfo) {
                usefulMember.Name = (member as FieldInfo).Name;
                usefulMember.Type = (member as FieldInfo).FieldType;
                usefulMember.Value = (member as FieldInfo).GetValue(instance);
            } else if (member is PropertyInfo) {
                usefulMember.Name = (member as PropertyInfo).Name;
                usefulMember.Type = (member as PropertyInfo).PropertyType;
                usefulMember.Value = (member as PropertyInfo).GetValue(instance);
            } else if (member is EventInfo) {
                usefulMember.Name = (member as EventInfo).Name;
                // Events carry no Value, so they are left out when saving and the delegate itself
                // is never read or stored.
                usefulMember.Type = (member as EventInfo).EventHandlerType;
            } else {
                throw new NotSupportedException();
            }
            return usefulMember;
        }

        /// <summary>
        /// Hints are checked first. Otherwise every type in every loaded assembly is scanned, and
        /// the first match on simple name, ignoring case and namespace, is returned; the hints are
        /// how one of two same-named types is chosen. Returns null when nothing matches.
        /// </summary>
        public static Type GetTypeFromName(string className) {
            if (NamespaceHintsToResolveTypeNamesFrom != null) {
                var reliableType = NamespaceHintsToResolveTypeNamesFrom.LookupOrDefault(className);
                if (reliableType != null) { return reliableType; }
            }
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            foreach (var assembly in assemblies) {
                var allChildTypes = assembly.GetTypes();
                for (var i = 0 ; i < allChildTypes.Length ; ++i) {
                    if (allChildTypes[i].Name.Equals(className, StringComparison.OrdinalIgnoreCase)) {
                        return allChildTypes[i];
                    }
                }
            }
            return null;
        }
    }
}
