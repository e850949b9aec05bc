/*
 * Resolves a fully qualified type name by asking each registered assembly in list order. It
 * returns the first type found, or null when no assembly has that name.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace BooUpdater
{
	public class Resolver
	{
		public Resolver()
		{
			Assemblies = new List<Assembly>();
		}

		public IList<Assembly> Assemblies { get; private set; }

		public Type ResolveType(string typeFQN)
		{
			foreach (var assembly in Assemblies)
			{
				var resolved = assembly.GetType(typeFQN);
				if (resolved != null) return resolved;
			}
			return null;
		}
	}
}
