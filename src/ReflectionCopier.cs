/*
 * Walks the public instance fields a type declares, by reflection, for two jobs: emitting C#
 * source for extension methods that copy one object into another of the same type, and recording
 * an object's leaf values so a later pass over another object can log each value that differs.
 * Both walks descend into fields whose types pass IsCopyableType, handle arrays of copyable or
 * built-in element types element by element up to two levels deep, and take other fields whole.
 * GetTypeName fills typeAliases on first use, and the array checks that read typeAliases rely on
 * IsCopyableType having called it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static class ReflectionCopier
{
    /// <summary>
    /// Built-in types mapped to their C# keywords; null until GetTypeName first reaches a type that
    /// is not nested.
    /// </summary>
    static Dictionary<System.Type, string> typeAliases;

    /// <summary>
    /// Strips every array level: int[][] gives int.
    /// </summary>
    static Type GetInnermostElementType(Type type)
    {
        if (type.IsArray)
        {
            return (GetInnermostElementType(type.GetElementType()));
        }

        return (type);
    }

    /// <summary>
    /// Accepts classes, and structs only when allowStructs is set, whose name starts with S or C
    /// followed by an uppercase letter and is not excluded: CFoo qualifies, Color fails on its
    /// lowercase second letter. The last four checks use the nested name, so CCourt.SObject is
    /// excluded while an SObject nested elsewhere is not; computing that name also initializes
    /// typeAliases.
    /// </summary>
    static bool IsCopyableType(Type type, bool allowStructs = false)
    {
        string name = type.Name;
        string qualifiedName = GetTypeName(type);

        if (((type.IsClass || allowStructs == true) 
            &&   (GameUtils.CharAtOrZero(name, 0) == 'S' || GameUtils.CharAtOrZero(name, 0) == 'C') 
            &&   (GameUtils.IsUpperChar(GameUtils.CharAtOrZero(name, 1)))
            &&   (name != "CPlayerDesc") 
            &&   (name != "CBlendShape") 
            &&   (name != "CStadiumDesc") 
            &&   (name != "CSection") 
            &&   (name != "CEntry") 
            &&   (name != "CTooIni") 
            &&   (name != "CSkinMeshLayer") 
            &&   (name != "CStadium") 
            &&   (name != "CAnim3D") 
            &&   (name != "CCrowdAnimator") 
            &&   (name != "CAnimator") 
            &&   (name != "CObject3D") 
            &&   (name != "CBlendNormalJobManager") 
            &&   (name != "CCustomizeOutfitJobManager") 
            &&   (name != "CMirrorAnimation") 
            &&   (name != "CInterpolableObject3D") 
            &&   (name != "CInterpolation") 
            &&   (name != "SOutfitCfg") 
            &&   (name != "CPlayerBnk") 
            &&   (name != "CIniEntry") 
            &&   (name != "CMenu") 
            &&   (name != "CTooInterface") 
            &&   (name != "CMenuObject3d") 
            &&   (qualifiedName != "CCourt.SObject") 
            &&   (qualifiedName != "CSkinEntity.CBone") 
            &&   (qualifiedName != "CCourt.CSkin"))
            &&   (qualifiedName != "CCourt"))
        { 
            return (true);
        }

        return (false);
    }

    /// <summary>
    /// Nested types are named through their declaring chain, as in CCourt.CSkin; a top-level
    /// built-in gets its keyword, such as int for Int32, and anything else its plain Name without
    /// namespace.
    /// </summary>
    static string GetTypeName(Type type)
    {
        if (type.DeclaringType == null)
        {
            if (typeAliases == null)
            {
                Dictionary<Type, string> tmp = new Dictionary<Type, string>();

                tmp.Add(typeof(bool),    "bool");
                tmp.Add(typeof(byte),    "byte");
                tmp.Add(typeof(char),    "char");
                tmp.Add(typeof(decimal), "decimal");
                tmp.Add(typeof(double),  "double");
                tmp.Add(typeof(float),   "float");
                tmp.Add(typeof(int),     "int");
                tmp.Add(typeof(long),    "long");
                tmp.Add(typeof(object),  "object");
                tmp.Add(typeof(sbyte),   "sbyte");
                tmp.Add(typeof(short),   "short");
                tmp.Add(typeof(string),  "string");
                tmp.Add(typeof(uint),    "uint");
                tmp.Add(typeof(ulong),   "ulong");
                tmp.Add(typeof(void),    "void");

                typeAliases = tmp;
            }
            string output;

            if (typeAliases.TryGetValue(type, out output))
            {
                return (output);
            }

            return (type.Name);
        }

        return (GetTypeName(type.DeclaringType) + '.' + type.Name);

    }

    /// <summary>
    /// A call with no builder is the root: it opens the CPredictionCopy class, writes one Copy(this
    /// T Dst, T Src) method for the type, recurses for the copyable types its fields refer to and
    /// closes the class. visited is shared by the whole recursion and starts with the root type, so
    /// each type gets one method even when types refer to each other. For a class CA with an int x
    /// and a CB field b, the output holds Dst.x = Src.x; and Dst.b.Copy(Src.b); followed by a
    /// method for CB.
    /// </summary>
    public static string GenerateCopyCode(Type type, string methodName = "Copy", TextBuilder builder = null, HashSet<Type> visited = null)
    {
        bool isRoot = false;

        if (builder == null)
        {
            builder = new TextBuilder();
            builder += String.Format("static internal class CPredictionCopy\n{{\n", methodName, type.Name);
            isRoot = true;
        }

        if (visited == null)
        {
            visited = new HashSet<Type>();
            visited.Add(type);
        }

        HashSet<Type> pending = new HashSet<Type>();
        // DeclaredOnly leaves out inherited fields, so a base class's fields are not copied by the
        // derived type's method.
        BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        FieldInfo[] fields = type.GetFields(flags);

        builder += String.Format("\tstatic internal void {0}(this {1} Dst, {1} Src)\n\t{{\n", methodName, GetTypeName(type));

        foreach (FieldInfo field in fields)
        {
            Type fieldType = field.FieldType;

            if (fieldType.IsArray)
            {
                builder += String.Format("\n");
            }

            // Arrays and copyable fields keep the destination's own array or object, which the copies
            // below fill; the other fields are assigned.
            if (!fieldType.IsArray && !IsCopyableType(fieldType, false))
            {
                builder += String.Format("\t\tDst.{0} = Src.{0};\n", field.Name);
            }

            string typeName = fieldType.Name;
            bool copyDirectly = true;

            if (fieldType.IsArray)
            {
                Type innermostType = GetInnermostElementType(fieldType);

                if (!IsCopyableType(innermostType, true))
                {
                    if (!typeAliases.ContainsKey(innermostType))
                    {
                        // An array of other types is not copied element by element: it is assigned.
                        builder += String.Format("\t\tDst.{0} = Src.{0};\n", field.Name);
                        continue;
                    }
                }

                // Array fields are filled element by element rather than through one Copy call, so
                // the direct call after this block is skipped for them.
                copyDirectly = false;
                Type elementType = fieldType.GetElementType();

                // Jagged arrays are handled one level deep; deeper nesting is assigned.
                if (elementType.IsArray)
                {
                    Type innerType = elementType.GetElementType();

                    if (innerType.IsArray)
                    {
                        builder += String.Format("\t\tDst.{0} = Src.{0};\n", field.Name);
                        continue;
                    }

                    // Rows whose elements are copied one by one below are not also copied whole.
                    if (elementType.Name != "String" && !IsCopyableType(innerType, false))
                    {
                        // The generated code assumes Dst's rows already exist; each row is copied
                        // with Dst's row length, so a shorter source row throws at run time.
                        builder += String.Format("\t\tfor (int j = 0; j < Dst.{0}.Length; ++j)\n\t\t{{\n\t\t\tArray.Copy(Src.{0}[j], Dst.{0}[j], Dst.{0}[j].Length);\n\t\t}}\n", field.Name, GetTypeName(innerType));
                    }

                    if (IsCopyableType(innerType, false))
                    {
                        // Each inner element calls the generated method on the destination's own
                        // element, so those elements must already be allocated.
                        builder += String.Format(
@"		for (int j = 0; j < Dst.{0}.Length; ++j)
		{{
			{1}[] MyArray = Dst.{0}[j],
					SrcArray = Src.{0}[j];
			int Length = SrcArray.Length;

			for (int i = 0; i < Length; ++i)
			{{
				MyArray[i].{2}(SrcArray[i]);
			}}
		}}
", field.Name, GetTypeName(innerType), methodName);
                    }

                    // Narrowing fieldType to the element type lets the step after this block queue
                    // that type for its own method.
                    fieldType = innerType;
                } else {

                    // Elements copied one by one below are not also copied whole.
                    if (typeName != "String" && !IsCopyableType(elementType, false))
                    {
                        // Copies Dst.Length elements, so the source array must be at least that
                        // long.
                        builder += String.Format("\t\tArray.Copy(Src.{0}, Dst.{0}, Dst.{0}.Length);\n", field.Name);
                    }

                    fieldType = elementType;
                    if (IsCopyableType(fieldType, false))
                    {
                        builder += String.Format(
@"		for (int i = 0; i < Dst.{0}.Length; ++i)
		{{
			Dst.{0}[i].{1}(Src.{0}[i]);
		}}
", field.Name, methodName);
                    }
                }
            }

            if (IsCopyableType(fieldType, false))
            {
                if (copyDirectly)
                {
                    builder += String.Format("\t\tDst.{0}.{1}(Src.{0});\n", field.Name, methodName);
                }

                // Types are queued once; their methods are written after this one closes, by the
                // recursive calls below.
                if (!(visited.Contains(fieldType)))
                {
                    visited.Add(fieldType);
                    pending.Add(fieldType);
                }
            }
        }

        builder += String.Format("\t}}\n");

        // Each nested call shares builder and visited, so its method lands after this one inside
        // the same class.
        foreach (Type pendingType in pending)
        {
            builder += String.Format("\n");
            GenerateCopyCode(pendingType, methodName, builder, visited);
        }

        if (isRoot)
        {
            builder += String.Format("}}");
        }

        return (builder.ToString());
    }

    /// <summary>
    /// Starts a walk with the value index at 0; called with no list it records, and passing the
    /// list from an earlier call compares another object against it.
    /// </summary>
    public static List<object> CollectFields(object target, List<object> values = null)
    {
        int index = 0;

        return (CollectFieldValues(target, values, ref index));
    }

    /// <summary>
    /// Leaves are visited in field order and index moves once per leaf, so a recording and a
    /// comparison line up only when both objects have the same shape: equal array lengths and the
    /// same nested objects null, since a null target adds nothing. path gains a dot and the type
    /// name per level plus any array index, as in .CA.CB[2].
    /// </summary>
    public static List<object> CollectFieldValues(object target, List<object> values, ref int index, bool recording = false, string path = null, int arrayIndex = -1)
    {
        if (target == null)
        {
            return (values);
        }

        BindingFlags flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly;
        Type targetType = target.GetType();
        FieldInfo[] fields = targetType.GetFields(flags);

        // A missing list means the recording pass; when a list is passed, recording stays as the
        // caller set it.
        if (values == null)
        {
            recording = true;
            values = new List<object>();
        }

        path = path + '.' + targetType.Name;

        if (arrayIndex >= 0)
        {
            path += String.Format("[{0}]", arrayIndex);
        }

        foreach (FieldInfo field in fields)
        {
            Type fieldType = field.FieldType;
            string typeName = fieldType.Name;
            object fieldValue = field.GetValue(target);

            if (fieldType.IsArray)
            {
                Array array = fieldValue as Array;
                Type innermostType = GetInnermostElementType(fieldType);

                // Arrays of other element types are skipped, matching the plain assignment in the
                // generated copy.
                if (!IsCopyableType(innermostType, true))
                {
                    if (!typeAliases.ContainsKey(innermostType))
                    {
                        continue;
                    }
                }

                Type elementType = fieldType.GetElementType();

                if (elementType.IsArray)
                {
                    Type innerType = elementType.GetElementType();

                    if (innerType.IsArray)
                    {
                        continue;
                    }

                    bool innerCopyable = IsCopyableType(innerType, false);

                    if (elementType.Name != "String")
                    {
                        for (int outer = 0; outer < array.Length; ++outer)
                        {
                            Array row = array.GetValue(outer) as Array;

                            for (int inner = 0; inner < row.Length; ++inner)
                            {
                                if (innerCopyable == true)
                                {
                                    // For a jagged array the index in the path is the outer row,
                                    // not the position within the row.
                                    CollectFieldValues(row.GetValue(inner), values, ref index, recording, path, outer);
                                } else {
                                    CompareFieldValue(row.GetValue(inner), values, ref index, recording, path, field, outer);
                                }
                            }
                        }
                    }
                } else {

                    if (typeName != "String")
                    {
                        bool elementCopyable = IsCopyableType(elementType, false);

                        for (int element = 0; element < array.Length; ++element)
                        {
                            if (elementCopyable == true)
                            {
                                CollectFieldValues(array.GetValue(element), values, ref index, recording, path, element);
                            } else {
                                CompareFieldValue(array.GetValue(element), values, ref index, recording, path, field, element);
                            }
                        }
                    }
                }
            } else if (IsCopyableType(fieldType, false)) {
                CollectFieldValues(fieldValue, values, ref index, recording, path);
            } else {
                CompareFieldValue(fieldValue, values, ref index, recording, path, field);
            }
        }

        return (values);
    }

    /// <summary>
    /// The recording pass appends the value; the comparing pass checks it against the entry at
    /// index by ToString, so values with equal text count as equal and a null on only one side
    /// counts as a difference. index moves on in both passes.
    /// </summary>
    public static void CompareFieldValue(object value, List<object> values, ref int index, bool recording, string path, FieldInfo field, int arrayIndex = -1)
    {
        if (recording == true)
        {
            values.Add(value);
        }
        else
        {
            object recorded = values[index];

            if ((value != null && recorded != null && value.ToString().Equals(recorded.ToString()) == false) || ((value == null) ^ (recorded == null)))
            {
                // The warning reads path->field[index] : 'current' isn't 'recorded'.
                Debug.LogWarningFormat("{0}->{1}{2} : \'{3}\' isn\'t \'{4}\'\n", path, field.Name, arrayIndex >= 0 ? String.Format("[{0}]", arrayIndex) : String.Empty, value, values[index]);
            }
        }

        ++index;
    }
}
