using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;

namespace Calbetro.Platform.Entity
{
    /// <summary>
    /// The parameters of an N3Command, found by name with or without their '?' or '@'
    /// </summary>
    internal sealed class N3ParameterCollection : DbParameterCollection
    {
        /// <summary>
        /// Parameters in the order they were added; a name's position is found by a linear scan of
        /// this list.
        /// </summary>
        private readonly List<N3Parameter> items = new List<N3Parameter>();

        public N3ParameterCollection(N3Command command)
        {
        }

        /// <summary>
        /// Called when a parameter is renamed. It rejects a new name that another parameter already
        /// holds. A rename to null, or to the same name, always passes.
        /// </summary>
        internal void ParameterNameChanged(N3Parameter parameter, string oldName, string newName)
        {
            if (newName != null && !string.Equals(oldName, newName) && IndexOf(newName) >= 0)
                throw new ArgumentException("Parameter " + newName + " is already in the collection");
        }

        public override int Count => items.Count;
        public override object SyncRoot => ((ICollection)items).SyncRoot;

        /// <summary>
        /// The value must be an N3Parameter, or the cast throws. The collection claims it before
        /// adding it. Returns the new index.
        /// </summary>
        public override int Add(object value)
        {
            var parameter = (N3Parameter)value;
            parameter.Collection = this;
            items.Add(parameter);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (var value in values)
                Add(value);
        }

        public override void Clear() => items.Clear();
        public override bool Contains(object value) => items.Contains(value as N3Parameter);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => items.GetEnumerator();
        public override int IndexOf(object value) => items.IndexOf(value as N3Parameter);

        public override int IndexOf(string parameterName)
        {
            // "?id", "@id" and "id" all find the same parameter. Only the first parameter with
            // that BaseName is found.
            var name = parameterName.TrimStart('?', '@');
            return items.FindIndex(p => p.BaseName == name);
        }

        public override void Insert(int index, object value)
        {
            ((N3Parameter)value).Collection = this;
            items.Insert(index, (N3Parameter)value);
        }

        public override void Remove(object value) => items.Remove(value as N3Parameter);
        public override void RemoveAt(int index) => items.RemoveAt(index);
        /// <summary>
        /// For an unknown name IndexOf gives -1, and List.RemoveAt(-1) then throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public override void RemoveAt(string parameterName) => items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => items[index];

        protected override DbParameter GetParameter(string parameterName)
        {
            // Unknown names throw here instead of returning null.
            var index = IndexOf(parameterName);
            if (index < 0)
                throw new IndexOutOfRangeException("No parameter " + parameterName + " in the command");
            return items[index];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            ((N3Parameter)value).Collection = this;
            items[index] = (N3Parameter)value;
        }

        protected override void SetParameter(string parameterName, DbParameter value) => SetParameter(IndexOf(parameterName), value);
    }
}
