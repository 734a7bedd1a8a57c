using System;
using System.Collections.Generic;

namespace Prisafen.CloudBackup.Common.MailBackup
{
	/// <summary>
	/// A tree of values; the root made without a value only holds the top-level nodes.
	/// </summary>
	public class Tree<T>
	{
		private readonly bool _hasValue;

		public Tree()
		{
		}

		public Tree(T value)
		{
			Value = value;
			_hasValue = true;
		}

		public T Value { get; }

		public List<Tree<T>> Children { get; } = new List<Tree<T>>();

		public Tree<T> Add(T value)
		{
			var child = new Tree<T>(value);
			Children.Add(child);
			return child;
		}

		/// <summary>
		/// Visits each value, a parent before its children.
		/// </summary>
		public void Traverse(Action<T> action)
		{
			if (_hasValue)
				action(Value);
			foreach (var child in Children)
				child.Traverse(action);
		}
	}
}
