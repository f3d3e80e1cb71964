/*
 * Compares two objects by value rather than by reference. Nulls and exact runtime types are
 * checked first, and values and strings go straight to Assert.AreEqual. Other objects are walked
 * property by property, recursing into read-write reference-type properties and into the items of
 * properties without a setter whose type is or derives from Collection<T>. Any other property that
 * is not read-write is not compared.
 */
using NUnit.Framework;
using System;
using System.Linq;
using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Collections.Generic;

namespace NUnit.Extensions
{
	public static class ObjectAssert
	{
		public static void AreValueEqual(object expected, object actual)
		{
			AreValueEqual(expected, actual, "");
		}

		public static void AreValueEqual(object expected, object actual, string message)
		{
			// Two nulls are equal; one null against a non-null fails with a message naming the
			// non-null side.
			if (expected == null)
			{
				if (actual == null)
					return;
				else
					throw new AssertionException("Expected null but was " + actual + "." + Environment.NewLine + message);
			}
			if (actual == null)
				throw new AssertionException("Expected " + expected + " but was null." + Environment.NewLine + message);

			Type expectedType = expected.GetType();
			Type actualType = actual.GetType();

			// The exact type must match, so a derived instance never equals a base instance even
			// with identical property values.
			if (expectedType != actualType)
			{
				string error =
					"The objects cannot be value equal because they are of types "
					+ expectedType.FullName + " and " + actualType.FullName + "."
					+ Environment.NewLine + message;
				
				throw new AssertionException(error);
			}

			// Values and strings, such as the items of a collection, have no properties to compare
			if (expectedType.IsValueType || expectedType == typeof(string))
			{
				Assert.AreEqual(expected, actual, message);
				return;
			}

			PropertyInfo[] expectedProperties = expectedType.GetProperties();
			PropertyInfo[] actualProperties = actualType.GetProperties();
			CollectionAssert.AreEqual(expectedProperties, actualProperties);

			foreach (PropertyInfo property in expectedProperties)
			{
				// An indexer has no value without an index
				if (property.GetIndexParameters().Length > 0)
					continue;

				// Read before the branch below, so every non-indexer property getter is invoked
				// even when its value is then not compared.
				object expectedPropertyValue = property.GetValue(expected, null);
				object actualPropertyValue = property.GetValue(actual, null);

				Type propertyType = property.PropertyType;

				if (property.CanWrite && property.CanRead)
				{
					// Can edit property OK.
					// Check that value in actual is same/equivalent

					if (propertyType.IsValueType || propertyType == typeof(string))
					{
						string info = "Property name: " + property.Name + Environment.NewLine + message;
						Assert.AreEqual(expectedPropertyValue, actualPropertyValue, info);
					}
					else
					{
						// Check that the corresponding fields are value equal (some recursion going on here!)
						string info = "Property name: " + property.Name + Environment.NewLine + message;
						AreValueEqual(expectedPropertyValue, actualPropertyValue, info);
					}
				}
				else if (TypeHelper.IsSubclassOfRawGeneric(typeof(Collection<>), propertyType))
				{
					ICollection expectedCollection = (ICollection)expectedPropertyValue;
					ICollection actualCollection = (ICollection)actualPropertyValue;

					// Counts are checked first, so the paired enumeration below never runs past
					// the end of the actual collection.
					if (expectedCollection.Count != actualCollection.Count)
					{
						string error =
							"Property name: " + property.Name
							+ ". Expected collection length " + expectedCollection.Count
							+ " but was " + actualCollection.Count + ". "
							+ message;
						
						throw new AssertionException(error);
					}

					// Collections must be value-equal. Do not require reference equality.
					IEnumerator expectedEnumerator = expectedCollection.GetEnumerator();
					IEnumerator actualEnumerator = actualCollection.GetEnumerator();

					int index = 0;

					while (expectedEnumerator.MoveNext())
					{
						actualEnumerator.MoveNext();
						// Incremented before use, so the message counts items from 1: a mismatch
						// in the first item reports index 1.
						index++;
						string info =
							"Property name: " + property.Name
							+ ". Difference at index " + index + ". "
							+ message;

						AreValueEqual(expectedEnumerator.Current, actualEnumerator.Current, info);
					}
				}
			}
		}
	}
}
