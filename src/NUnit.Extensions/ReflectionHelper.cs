/*
 * Reads and writes fields and properties, and calls methods and constructors on objects by name
 * through reflection, including non-public and static members. The get, set and method lookups
 * each climb from the runtime type toward object one base class at a time. When nothing is found,
 * they throw InvalidOperationException naming the member. Event handler IL is fetched by reading
 * the field behind an event and taking the method body from the delegate stored there.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace NUnit.Extensions
{
	public class ReflectionHelper
	{
		BindingFlags _bindingFlags;

		public ReflectionHelper()
		{
			// Every lookup shares these flags. NonPublic with Instance finds private members only
			// on the exact type queried, which is why each lookup walks the base types itself.
			// FlattenHierarchy only adds inherited public and protected statics.
			_bindingFlags =
				BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static
				| BindingFlags.FlattenHierarchy | BindingFlags.GetField | BindingFlags.GetProperty;
		}

		public void WriteEventHandlerIL(string eventName, object target)
		{
			byte[] code = GetEventHandlerIL(eventName, target);

			StringBuilder sb = new StringBuilder();

			foreach (byte cell in code)
			{
				// Bytes are written as decimal numbers, each followed by a space; for example, {0,
				// 42} prints "0 42 ".
				sb.Append(cell + " ");
			}

			Console.WriteLine(sb.ToString());
		}

		public byte[] GetEventHandlerIL(string eventName, object target)
		{
			if (target == null)
				throw new ArgumentNullException("target");

			// A field-like event keeps its delegate in a field with the event's name, so the event
			// is read as a field. An event with no subscribers holds null and yields an empty
			// array.
			object eventValue = GetFieldValue(eventName, target);

			if (eventValue == null)
				return new byte[0];
			
			// Only EventHandler and ThreadExceptionEventHandler delegates are understood; any
			// other non-null value ends in InvalidOperationException below.
			EventHandler standardEvent = eventValue as EventHandler;
			if (standardEvent != null)
			{
				return standardEvent.Method.GetMethodBody().GetILAsByteArray();
			}
			
			ThreadExceptionEventHandler threadExceptionEvent = eventValue as ThreadExceptionEventHandler;
			if (threadExceptionEvent != null)
			{
				return threadExceptionEvent.Method.GetMethodBody().GetILAsByteArray();
			}

			string error = "The field " + eventName + " declared on the type " + target.GetType() + " is not an event but a " + eventValue.GetType();
			throw new InvalidOperationException(error);
		}

		public object GetFieldValue(string name, object target)
		{
			if (target == null)
				throw new ArgumentNullException("target");

			Type type = target.GetType();

			FieldInfo fi= null;
			
			// Climb class hierarchy
			while (fi == null)
			{
				fi = type.GetField(name, _bindingFlags);
				
				// The search stops after the class whose base is object, so members declared on
				// object itself are never searched.
				if (fi == null && type.BaseType == typeof(object))
				{
					string message =
						"Reflection was unable to find a field called "
						+ name + " on the type " + target.GetType() + " or its base types";
					
					throw new InvalidOperationException(message);
				}

				type = type.BaseType;
			}

			return fi.GetValue(target);
		}

		public object GetPropertyValue(string name, object target)
		{
			if (target == null)
				throw new ArgumentNullException("target");

			Type type = target.GetType();

			PropertyInfo pi = null;

			// Climb class hierarchy
			while (pi == null)
			{
				pi = type.GetProperty(name, _bindingFlags);
				
				// Same stop rule as for fields: a property declared only on object is not found.
				if (pi == null && type.BaseType == typeof(object))
				{
					string message =
						"Reflection was unable to find a property called "
						+ name + " on the type " + target.GetType() + " or its base types";

					throw new InvalidOperationException(message);
				}
				
				type = type.BaseType;
			}

			return pi.GetValue(target, null);
		}

		public void SetFieldValue(string name, object target, object value)
		{
			if (target == null)
				throw new ArgumentNullException("target");

			FieldInfo fi = null;
			
			Type type = target.GetType();

			// Climb class hierarchy
			while (fi == null)
			{
				fi = type.GetField(name, _bindingFlags);
				if (fi == null && type.BaseType == typeof(object))
				{
					string message =
						"Reflection was unable to find a field called "
						+ name + " on the type " + target.GetType() + " or its base types";

					throw new InvalidOperationException(message);
				}

				type = type.BaseType;
			}

			// No type check is made here, unlike in Construct; FieldInfo.SetValue itself throws
			// ArgumentException when value cannot be stored in the field.
			fi.SetValue(target, value);
		}

		public void SetPropertyValue(string name, object target, object value)
		{
			if (target == null)
				throw new ArgumentNullException("target");

			PropertyInfo pi = null;
			
			// Climb class hierarchy
			Type type = target.GetType();

			while (pi == null)
			{
				pi = type.GetProperty(name, _bindingFlags);
				if (pi == null && type.BaseType == typeof(object))
				{
					string message =
						"Reflection was unable to find a property called "
						+ name + " on the type " + target.GetType() + " or its base types";

					throw new InvalidOperationException(message);
				}
				
				type = type.BaseType;
			}

			pi.SetValue(target, value, null);
		}

		public object ExecuteMethod(string name, object target, object[] parameters)
		{
			if (target == null)
				throw new ArgumentNullException("target");

			// The method is looked up on the runtime type. If several overloads share the name,
			// Type.GetMethod throws AmbiguousMatchException.
			MethodInfo mi = GetMethod(name, target.GetType());
			
			return mi.Invoke(target, parameters);
		}

		/// <returns>A instance of a type under test</returns>
		public object Construct(Type typeToConstruct, Type[] argumentTypes, object[] arguments)
		{
			if (typeToConstruct == null)
				throw new ArgumentNullException("typeToConstruct");
			if (argumentTypes == null)
				throw new ArgumentNullException("argumentTypes");
			if (arguments == null)
				throw new ArgumentNullException("arguments");

			StringBuilder sb = new StringBuilder();
			sb.AppendLine("Error constructing type " + typeToConstruct.FullName);

			bool succeeded = true;
			// A length mismatch skips the per-index type check, which would otherwise index past
			// the shorter array.
			bool lengthsMatch = (argumentTypes.Length == arguments.Length);
			// If the two arrays have different lengths, don't bother doing anything else because we'll
			// be calling methods on each with the other as a parameter!
			if (!lengthsMatch)
			{
				sb.AppendLine(
					"Lengths of argumentTypes and arguments arrays differ. argumentTypes.Length = "
					+ argumentTypes.Length + ", arguments.Length = " + arguments.Length
				);
				succeeded = false;
			}

			
			if (lengthsMatch)
			{
				// Check that each argument type is the same or a subclass of the corresponding parameter type
				for (int i = 0; i < arguments.Length; i++)
				{
					Type argumentType = argumentTypes[i];
					// A null argument cannot be type-checked, so it passes here and is left to
					// constructor lookup and invocation.
					Type argumentValueType = arguments[i] == null ? null : arguments[i].GetType();
					// Check that the type of the argument value is the argument type or a subclass of it
					if (argumentValueType != null && !argumentType.IsAssignableFrom(argumentValueType))
					{
						sb.AppendLine("Argument value does not match argument type at index " + i);
						sb.AppendLine("Argument type:       " + argumentType.FullName );
						sb.AppendLine("Argument value type: " + argumentValueType.FullName);
						succeeded = false;
					}
				}
			}
			
			// The error lists both arrays in full, so every type and value is visible, not only
			// the first mismatch.
			if (!succeeded)
			{
				sb.AppendLine("argumentTypes array:");
				foreach (Type type in argumentTypes)
					sb.AppendLine("\t" + type.FullName);

				sb.AppendLine("arguments array:");
				foreach (object value in arguments)
					sb.AppendLine("\t" + value);

				throw new ArgumentException(sb.ToString());
			}

			// Looks for an instance constructor, public or not, that accepts argumentTypes. A null
			// result means none fits and becomes an ArgumentException naming that parameter.
			ConstructorInfo ci = typeToConstruct.GetConstructor(_bindingFlags, null, CallingConventions.HasThis, argumentTypes, null);
			if (ci == null)
				throw new ArgumentException("No constructor of " + typeToConstruct.FullName + " takes the argumentTypes given.", "argumentTypes");
			// Exceptions thrown by the constructor surface wrapped in TargetInvocationException,
			// as with any reflection invoke.
			return ci.Invoke(arguments);
		}

		/// <returns>A MethodInfo instance for the specified method name on the specified type</returns>
		public MethodInfo GetMethod(string name, Type targetType)
		{
			if (targetType == null)
				throw new ArgumentNullException("targetType");

			Type t = targetType;
			MethodInfo mi = null;
			
			// Climb class hierarchy
			while (mi == null)
			{
				mi = t.GetMethod(name, _bindingFlags);
				// Same climb as the field and property lookups; the message names the original
				// targetType, not the base type reached.
				if (mi == null && t.BaseType == typeof(object))
				{
					string message =
						"Reflection was unable to find a method called "
						+ name + " on the type " + targetType + " or its base types";
					
					throw new InvalidOperationException(message);
				}
				t = t.BaseType;
			}

			return mi;
		}
	}
}
