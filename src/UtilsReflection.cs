/*
 * Copies property values between objects by matching public property names through reflection, and
 * inspects types for collections, Realm links, primary keys and negative ids. The three
 * GetAutoFilled variants create a new T, read each source property and write it to the target
 * property of the same name. The two recursive variants call themselves by name through
 * MakeGenericMethod for nested class-typed properties. GetNegativeIds walks an object graph
 * through GetNegativeIdsRec, which uses IsNonStringListClass and IsNonStringClass to decide where
 * to descend. GetRealmProperties sorts a RealmObject type's links into single-object and
 * collection lists supplied by the caller, and no state is kept between calls.
 */
using System.Reflection;
using Realms;

namespace CalvaTo
{
    public static class UtilsReflection
    {

        /// <summary>
        /// Copies only properties declared directly on each type, so inherited ones are ignored on
        /// both sides. Names must match exactly, and a same-named target property that is read-only
        /// or of an incompatible type makes SetValue throw, with nothing caught here.
        /// </summary>
        public static T GetAutoFilled<T>(Object obj) where T : new()
        {
            T ret_obj = new T();
            var tPropInfos = ret_obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);
            var sPropInfos = obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.DeclaredOnly);

            foreach (var sp in sPropInfos)
            {
                var val = sp.GetValue(obj);
                var tp = tPropInfos.FirstOrDefault(tp => tp.Name == sp.Name);
                if (tp != null)
                {
                    tp.SetValue(ret_obj, val);
                }
            }
            return ret_obj;
        }

        /// <summary>
        /// Unlike GetAutoFilled, this includes inherited public properties and copies a value only
        /// when both declared types are identical. An int source is therefore not copied into an
        /// int? or long target.
        /// </summary>
        public static T GetAutoFilledMatchTypes<T>(Object obj) where T : new()
        {
            T ret_obj = new T();
            var tPropInfos = ret_obj.GetType().GetProperties();
            var sPropInfos = obj.GetType().GetProperties();

            foreach (var sp in sPropInfos)
            {
                var val = sp.GetValue(obj);
                var tp = tPropInfos.FirstOrDefault(tp => tp.Name == sp.Name);
                if (tp != null)
                {
                    if (sp.PropertyType == tp.PropertyType)
                    {
                        tp.SetValue(ret_obj, val);
                    }
                }
            }
            return ret_obj;
        }

        /// <summary>
        /// Deep copy that builds a fresh target object for each nested class-typed property and
        /// skips reference-type collections. With bypassIgnoreds true, source properties marked
        /// Ignored are not read. Any exception ends the loop and returns the object filled so far,
        /// so callers can get a partly copied result.
        /// </summary>
        public static T GetAutoFilledRec1<T>(Object obj, bool bypassIgnoreds = true) where T : new()
        {
            T ret_obj = new T();

            try
            {
                var tPropInfos = ret_obj.GetType().GetProperties();
                var sPropInfos = obj.GetType().GetProperties();

                foreach (var sp in sPropInfos)
                {
                    if (bypassIgnoreds && sp.IsDefined(typeof(IgnoredAttribute)))
                    {
                        continue;
                    }

                    var val = sp.GetValue(obj);
                    var tp = tPropInfos.FirstOrDefault(tp => tp.Name == sp.Name);

                    if (tp != null && tp.CanWrite)
                    {
                        // Every reference type except string lands here, including arrays and
                        // lists. The inner check lets only non-enumerable classes recurse, and the
                        // continue skips the collections.
                        if (sp.PropertyType.IsClass && sp.PropertyType != typeof(string))
                        {
                            if (!IsListClass(sp))
                            {
                                var tpType = tp.PropertyType;
                                // Reflection is needed because the nested type is known only at
                                // run time, and T becomes the target property's type. A null
                                // nested source makes the inner call fail on GetType, which it
                                // catches, so the target receives an empty new instance rather
                                // than null.
                                var rec_obj = typeof(UtilsReflection).GetMethod("GetAutoFilledRec1")
                                    .MakeGenericMethod(new Type[] { tpType })
                                    .Invoke(null, new object[] { val, bypassIgnoreds });

                                tp.SetValue(ret_obj, rec_obj);
                            }
                            continue;
                        }
                        else if (val is double && tp.PropertyType == typeof(decimal) ||
                           val is double && IsNullable(tp.PropertyType) && Nullable.GetUnderlyingType(tp.PropertyType) == typeof(decimal))
                        {
                            // The condition groups as (double into decimal) or (double into
                            // decimal?), so for example 12.5 becomes 12.5m. NaN, infinity or a
                            // double too large for decimal throws, which ends the copy through the
                            // catch.
                            decimal? converted = Convert.ToDecimal(val);
                            tp.SetValue(ret_obj, converted);
                            continue;
                        }
                        else if (IsListClass(sp))
                        {
                            // Only string and enumerable value types reach this branch. String
                            // implements IEnumerable<char>, so it is copied here, while other such
                            // values keep their default.
                            if (sp.PropertyType == typeof(string))
                            {
                                tp.SetValue(ret_obj, val);
                            }
                        }
                        else
                        {
                            tp.SetValue(ret_obj, val);
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                var objType = ret_obj.GetType().Name;
            }
            return ret_obj;
        }
        /// <summary>
        /// Same deep copy as GetAutoFilledRec1, but it always skips Ignored properties and string
        /// primary keys. It has no separate collection branch, so strings and value types go
        /// through the final else. Exceptions are swallowed the same way, returning a partial
        /// result.
        /// </summary>
        public static T GetAutoFilledRealmDBRec<T>(Object obj) where T : new()
        {
            T ret_obj = new T();

            try
            {
                var tPropInfos = ret_obj.GetType().GetProperties();
                var sPropInfos = obj.GetType().GetProperties();

                foreach (var sp in sPropInfos)
                {
                    // Only string-typed primary keys are skipped; an int or long key is still
                    // copied.
                    var isIgnored = sp.IsDefined(typeof(IgnoredAttribute));
                    var isPrimaryKeyString = (sp.IsDefined(typeof(PrimaryKeyAttribute)) && sp.PropertyType == typeof(string));
                    if (isIgnored || isPrimaryKeyString) //Ignore properties to Realm DB internals
                    {
                        continue;
                    }

                    var val = sp.GetValue(obj);
                    var tp = tPropInfos.FirstOrDefault(tp => tp.Name == sp.Name);

                    if (tp != null && tp.CanWrite)
                    {
                        if (sp.PropertyType.IsClass && sp.PropertyType != typeof(string))
                        {
                            if (!IsListClass(sp))
                            {
                                var tpType = tp.PropertyType;
                                var rec_obj = typeof(UtilsReflection).GetMethod("GetAutoFilledRealmDBRec")
                                    .MakeGenericMethod(new Type[] { tpType })
                                    .Invoke(null, new object[] { val });

                                tp.SetValue(ret_obj, rec_obj);
                            }
                            continue;
                        }
                        else if (val is double && tp.PropertyType == typeof(decimal) ||
                           val is double && IsNullable(tp.PropertyType) && Nullable.GetUnderlyingType(tp.PropertyType) == typeof(decimal))
                        {
                            decimal? converted = Convert.ToDecimal(val);
                            tp.SetValue(ret_obj, converted);
                            continue;
                        }
                        else
                        {
                            tp.SetValue(ret_obj, val);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                var objType = ret_obj.GetType().Name;
            }
            return ret_obj;
        }

        static bool IsNullable(Type type) => Nullable.GetUnderlyingType(type) != null;

        /// <summary>
        /// True for any reference type other than string, including arrays, lists and delegates.
        /// </summary>
        public static bool IsNonStringClass(PropertyInfo p)
        {
            var isClass = p.PropertyType.IsClass && p.PropertyType != typeof(string);

            return isClass;
        }

        /// <summary>
        /// Checks the property's declared type for an implemented IEnumerable&lt;&gt;, and string
        /// counts because it implements IEnumerable&lt;char&gt;.
        /// </summary>
        public static bool IsListClass(PropertyInfo p)
        {
            var isList = p.PropertyType
              .GetInterfaces()
              .Any(x
                  => x.IsGenericType
                  && x.GetGenericTypeDefinition() == typeof(IEnumerable<>));

            return isList;
        }
        public static bool IsIListClass(PropertyInfo p)
        {
            var isList = p.PropertyType
              .GetInterfaces()
              .Any(x
                  => x.IsGenericType
                  && x.GetGenericTypeDefinition() == typeof(IList<>));

            return isList;
        }
        /// <summary>
        /// Works like IsListClass but excludes string up front, so GetNegativeIdsRec never walks
        /// the characters of a string.
        /// </summary>
        public static bool IsNonStringListClass(PropertyInfo p)
        {
            var isString = p.PropertyType == typeof(string);
            if (isString)
            {
                return false;
            }

            var isList = p.PropertyType
                     .GetInterfaces()
                     .Any(x
                         => x.IsGenericType
                         && x.GetGenericTypeDefinition() == typeof(IEnumerable<>));

            return isList;
        }

        /// <summary>
        /// Also requires the property type's first generic argument to be assignable to t. For
        /// List&lt;Order&gt; with t = RealmObject, this is true when Order derives from it. Arrays
        /// have no generic arguments and return false.
        /// </summary>
        public static bool IsListClassOfType(PropertyInfo p, Type t)
        {
            var isEnum = p.PropertyType
              .GetInterfaces()
              .Any(x
                  => x.IsGenericType
                  && x.GetGenericTypeDefinition() == typeof(IEnumerable<>));

            var gTypeInEnum = p.PropertyType.GetGenericArguments().Count() > 0 && t.IsAssignableFrom(p.PropertyType.GetGenericArguments()[0]);
            var isType = isEnum && gTypeInEnum;

            return isType;
        }

        /// <summary>
        /// Collects distinct negative values of integer id properties anywhere in the graph below
        /// obj. If the walk throws, the list gathered so far is returned without removing
        /// duplicates.
        /// </summary>
        public static List<long> GetNegativeIds(object obj)
        {
            List<long> retLst = new List<long>();
            try
            {
                // Matching is case-sensitive: OrderId matches Id and OrderID matches ID, while
                // Orderid matches neither.
                List<string> idDlNames = new List<string> { "Id", "ID" };
                GetNegativeIdsRec(obj, ref retLst, idDlNames);
                // Duplicates arise when several objects share one id. For example, Id = -3 on an
                // order and OrderId = -3 on its line give a single -3.
                retLst = retLst.Distinct().ToList();

                return retLst;
            }
            catch (Exception ex)
            {
            }
            return retLst;
        }

        public static void GetNegativeIdsRec(object obj, ref List<long> idLst, List<string> idFieldNames)
        {
            var propertyInfos = obj.GetType().GetProperties();
            foreach (var idFldName in idFieldNames)
            {
                // No name can end in both Id and ID, so each property is read at most once per
                // object.
                var idProps = propertyInfos.Where(p => p.Name == idFldName || p.Name.EndsWith(idFldName));

                foreach (var pn in idProps)
                {
                    if (pn != null)
                    {
                        // Only int, long and their nullable forms are read. A null nullable id is
                        // skipped, and values are widened to long before the sign test.
                        if (pn.PropertyType == typeof(long) || pn.PropertyType == typeof(int) ||
                            pn.PropertyType == typeof(long?) || pn.PropertyType == typeof(int?))
                        {
                            var val = pn.GetValue(obj);

                            if (val != null)
                            {
                                var Id = Convert.ToInt64(val);
                                if (Id < 0)
                                {
                                    idLst.Add(Id);
                                }
                            }
                        }
                    }
                }
            }

            // Recursion goes through non-string collections and class properties and skips Ignored
            // and Backlink ones. A reference cycle never ends and overflows the stack.
            foreach (var prop in propertyInfos)
            {
                var ignored = prop.IsDefined(typeof(IgnoredAttribute)) || prop.IsDefined(typeof(BacklinkAttribute));
                if (ignored)
                {
                    continue;
                }

                if (IsNonStringListClass(prop))
                {
                    var val = (System.Collections.IEnumerable)prop.GetValue(obj);
                    if (val != null)
                    {
                        foreach (var o in val)
                        {
                            GetNegativeIdsRec(o, ref idLst, idFieldNames);
                        }
                    }
                }
                else if (IsNonStringClass(prop))
                {
                    var val = prop.GetValue(obj);
                    if (val != null)
                    {
                        GetNegativeIdsRec(val, ref idLst, idFieldNames);
                    }
                }
            }

        }

        /// <summary>
        /// GetMethod needs a single public method of that name, and Invoke gets no target, so only
        /// a static generic method with one type parameter works.
        /// </summary>
        public static object InvokeGenericStaticMethod(Type destType, Type genericType, string methodName, object[] args)
        {
            var retVal = destType.GetMethod(methodName)
                         .MakeGenericMethod(new Type[] { genericType })
                         .Invoke(null, args);
            return retVal;
        }

        public static object InvokeGenericMethod(Type destType, object destObj, Type genericType, string methodName, object[] args = null)
        {

            if (args == null)
            {
                args = new object[] { };
            }
            // Takes the first public generic method with this name in reflection order, so among
            // generic overloads args do not steer the choice. A null return means either that no
            // such method exists or that the method returned null. destObj may be null for static
            // methods.
            var genMethodInfos = destType.GetMethods().Where(m => m.Name == methodName && m.IsGenericMethod).ToList();
            if (genMethodInfos.Count > 0)
            {

                var retVal = genMethodInfos.ElementAt(0).MakeGenericMethod(new Type[] { genericType }).Invoke(destObj, args);

                return retVal;
            }
            return null;
        }

        public static bool IsRealmPrimaryKey(PropertyInfo p)
        {
            return p.IsDefined(typeof(PrimaryKeyAttribute));
        }

        /// <summary>
        /// Returns the first public property marked PrimaryKey, or null when the type has none;
        /// GetPrimaryKey reads the value of that same property.
        /// </summary>
        public static PropertyInfo GetPrimaryKeyProperty<T>(T obj) where T : RealmObject
        {
            foreach (var prop in obj.GetType().GetProperties())
            {
                if (prop.IsDefined(typeof(PrimaryKeyAttribute)))
                {
                    return prop;
                }
            }
            return null;
        }

        public static object GetPrimaryKey<T>(T obj) where T : RealmObject
        {
            foreach (var prop in obj.GetType().GetProperties())
            {
                if (prop.IsDefined(typeof(PrimaryKeyAttribute)))
                {
                    return prop.GetValue(obj);
                }
            }
            return null;
        }

        /// <summary>
        /// Looks up the property by exact, case-sensitive name, and a missing property gives null.
        /// </summary>
        public static object GetIDVal<T>(T obj, string idFldName = "ID") where T : RealmObject
        {

            var idProp = obj.GetType().GetProperty(idFldName);
            if (idProp != null)
            {
                return idProp.GetValue(obj);
            }
            return null;
        }

        /// <summary>
        /// Falls back to the ID property both when no primary key exists and when the key's value
        /// is null.
        /// </summary>
        public static object GetPrimaryKeyOrIdVal<T>(T obj) where T : RealmObject
        {
            object idVal = GetPrimaryKey(obj);
            if (idVal != null)
            {
                return idVal;
            }
            return GetIDVal(obj, "ID");
        }

        public static void CopyNonNullPropsRecusive(object dest, object source)
        {
            var srcProps = source.GetType().GetProperties();
            var destProps = dest.GetType().GetProperties();

        }

        /// <summary>
        /// Appends to the caller's two lists without clearing them. For types not derived from
        /// RealmObject, it returns false and adds nothing. For Order with Customer Customer and
        /// IList&lt;Line&gt; Lines, direct gets (Customer, Customer) and list gets (Lines, Line).
        /// </summary>
        public static bool GetRealmProperties(Type type, List<(PropertyInfo, Type)> directPropsAndTypes,
            List<(PropertyInfo, Type)> listPropsAndTypes)
        {
            if (!type.IsSubclassOf(typeof(RealmObject)))
            {
                return false;
            }
            var propertyInfos = type.GetProperties();

            foreach (var prop in propertyInfos)
            {
                if (prop.PropertyType.IsSubclassOf(typeof(RealmObject)) &&    // Only object links are considered, not Backlink list properties
                    !prop.IsDefined(typeof(BacklinkAttribute)) &&
                    !prop.IsDefined(typeof(IgnoredAttribute)))
                {
                    directPropsAndTypes.Add((prop, prop.PropertyType));
                }
            }
            foreach (var prop in propertyInfos)
            {
                if (!prop.IsDefined(typeof(BacklinkAttribute)) &&
                    !prop.IsDefined(typeof(IgnoredAttribute)))
                {
                    // The element type is the first generic argument, so arrays are never listed.
                    // Backlink and Ignored collections are excluded like single links.
                    if (prop.PropertyType.GetInterfaces().Any(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IEnumerable<>)) &&
                        prop.PropertyType.GetGenericArguments().Count() > 0)
                    {
                        var gType = prop.PropertyType.GetGenericArguments()[0];
                        if (gType.IsSubclassOf(typeof(RealmObject)))
                        {
                            listPropsAndTypes.Add((prop, gType));
                        }
                    }
                }
            }

            return true;
        }
    }


}
