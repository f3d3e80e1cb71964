using System;
using System.Linq;
using System.Reflection;

namespace NUnit.Extensions
{
	/// <summary>
	/// Extension methods for the <see cref="Type"/> class.
	/// </summary>
	public static class TypeHelper
	{
		/// <summary>
		/// Determines whether a <see cref="Type"/> derives (maybe indirectly) from the specified generic type
		/// </summary>
		/// <param name="generic">The generic.</param>
		/// <param name="toCheck">To check.</param>
		/// <returns>
		///     <c>true</c> if [is subclass of raw generic] [the specified generic]; otherwise, <c>false</c>.
		/// </returns>
		public static bool IsSubclassOfRawGeneric(Type generic, Type toCheck)
		{
			if (toCheck == null)
				throw new ArgumentNullException("toCheck");
			if (generic == null)
				throw new ArgumentNullException("generic");

			while (toCheck != null && toCheck != typeof(object))
			{
				Type toCheckDef = (toCheck.IsGenericType) ? toCheck.GetGenericTypeDefinition() : toCheck;
				Type genericDef = (generic.IsGenericType) ? generic.GetGenericTypeDefinition() : generic;

				// Only generic types along the chain can match, so a non-generic 'generic'
				// argument always yields false; closed and open forms of the same generic are
				// treated alike.
				if (toCheckDef.IsGenericType && genericDef == toCheckDef.GetGenericTypeDefinition())
				{
					return true;
				}

				// Walks base classes only, never implemented interfaces; an interface's null
				// BaseType ends the loop.
				toCheck = toCheck.BaseType;
			}
			return false;
		}

		/// <summary>
		/// Returns true if the specified type is anywhere in the .NET Framework namespace. Namespaces are expected to start in "System"
		/// </summary>
		public static bool IsDotNetFrameworkType(this Type type)
		{
			if (type == null)
				throw new ArgumentNullException("type");

			// Types in the global namespace have a null Namespace and report false.
			return type.Namespace != null && type.Namespace.StartsWith("System");
		}

		/// <summary>
		/// Gets a type's name without its generic parameter indicators (e.g. `2) at the end,
		/// or the type name unchanged if it is not a generic type.
		/// </summary>
		public static string NameWithoutGenericParameterIndicators(this Type theType)
		{
			if (theType == null)
				throw new ArgumentNullException("theType");

			string typeName = theType.Name;
			if (!theType.IsGenericType)
				return typeName;

			int genericArgsCount = theType.GetGenericArguments().Length;
			for (int i = 1; i <= genericArgsCount; i++)
			{
				// Removes each arity marker the argument count could produce, e.g. "Dictionary`2"
				// with two arguments becomes "Dictionary".
				typeName = typeName.Replace("`" + i, "");
			}
			return typeName;
		}

		/// <summary>
		/// Determines if the specified type is static. Cannot distinguish between static and purely
		/// abstract classes. Always returns true for structs.
		/// </summary>
		public static bool IsStatic(this Type theType)
		{
			if (theType == null)
				throw new ArgumentNullException("theType");

			ConstructorInfo[] constructors =
				theType.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			
			// Types with no instance constructors, such as static classes, structs and interfaces,
			// count as static, except generic ones.
			if (constructors.Length == 0 && !theType.IsGenericType) 
				return true;

			return false;
		}
	}
}
