using System.Collections.Generic;


namespace SSPRHelper {
    /// <summary>
    /// Base class that implements all of the functionality needed of all domain objects that will be stored in a collection.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class BaseDomainObjectCollection<T> : List<T> where T : BaseDomainObject {
        
        /// <summary>
        /// Private member which is the generics-based hash of the list.
        /// </summary>
        protected Dictionary<string, T> m_Hash;
        
        /// <summary>
        /// Default constructor.
        /// </summary>
        public BaseDomainObjectCollection() {
            // The dictionary mirrors the list by Name, and every add or remove below updates both.
            // These members hide the List members rather than override them, so calls made through
            // a List<T> reference reach only the list.
            m_Hash = new Dictionary<string, T>();
        }

        /// <summary>
        /// The Add method has been overridden so that it will add objects to both the base List.
        /// This method will also add objects to the dictionary using the string name of the object.
        /// </summary>
        /// <param name="obj">The object to add to the collection.</param>
        public new void Add(T obj) {
            // A name already present makes the new object be dropped, not added or swapped in. Key
            // lookup uses the default case-sensitive comparer, so "Bob" and "bob" are both kept. A
            // null Name throws here.
            if(m_Hash.ContainsKey(obj.Name))
                return;
            base.Add(obj);
            m_Hash.Add(obj.Name, obj);
        }

        /// <summary>
        /// Indexer that provides random access to objects in the collection by using the name of the object.
        /// </summary>
        /// <param name="name">The string name of the object to retrieve.</param>
        /// <returns>A domain object that matches the name provided.</returns>
        public T this[string name] {
            get {
                // An unknown name throws KeyNotFoundException; check with Contains first.
                return m_Hash[name];
            }
        }

        /// <summary>
        /// Determines if a domain object with the name specified exists in the collection.
        /// </summary>
        /// <param name="name">A string containing the name of the domain object to evaluate. Should not be null or zero-length.</param>
        /// <returns>True if the domain object was found in the collection otherwise false.</returns>
        public bool Contains(string name) {
            return m_Hash.ContainsKey(name);
        }

        /// <summary>
        /// Removes the specified domain object from the list.
        /// </summary>
        /// <param name="name">The name of the domain object to remove.</param>
        public void Remove(string name) {
            T trustee;
            // An unknown name does nothing. base.Remove drops the first list entry equal to the
            // stored object.
            if(m_Hash.TryGetValue(name, out trustee) && trustee != null) {
                base.Remove(trustee);
                m_Hash.Remove(name);
            }
        }

        /// <summary>
        /// Removes all objects from both the base List and the dictionary.
        /// </summary>
        public new void Clear() {
            base.Clear();
            m_Hash.Clear();
        }

        /// <summary>
        /// Removes the object at the index from both the base List and the dictionary.
        /// </summary>
        /// <param name="index">The index of the object to remove.</param>
        public new void RemoveAt(int index) {
            // The name is read before the entry leaves the list; reversing these lines would
            // remove the key of the element that moves into this index.
            m_Hash.Remove(base[index].Name);
            base.RemoveAt(index);
        }
    }
}
