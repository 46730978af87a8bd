// Stand-in for the phone's LINQ to SQL association types EntitySet<T> and EntityRef<T>. Sets and
// references of entities that a DataContext stand-in materialized load lazily through a loader the
// context hands in; those of new entities hold only what is added or assigned.
using System;
using System.Collections;
using System.Collections.Generic;

namespace System.Data.Linq
{
    public sealed class EntitySet<TEntity> : IEnumerable<TEntity> where TEntity : class
    {
        private readonly List<TEntity> _items = new List<TEntity>();
        private readonly Action<TEntity> _onAdd;
        private readonly Action<TEntity> _onRemove;
        private Func<IEnumerable<TEntity>> _loader;

        public EntitySet()
        {
        }

        public EntitySet(Action<TEntity> onAdd, Action<TEntity> onRemove)
        {
            _onAdd = onAdd;
            _onRemove = onRemove;
        }

        internal void SetLoader(Func<IEnumerable<TEntity>> loader)
        {
            _loader = loader;
        }

        // Items held now, without loading: what SubmitChanges walks to find new entities.
        internal IEnumerable<TEntity> HeldItems
        {
            get { return _items; }
        }

        private void Load()
        {
            if (_loader == null) return;
            var loader = _loader;
            _loader = null;
            foreach (var item in loader())
            {
                if (!_items.Contains(item)) _items.Add(item);
            }
        }

        public int Count
        {
            get
            {
                Load();
                return _items.Count;
            }
        }

        public void Add(TEntity entity)
        {
            Load();
            // A null entity is ignored in this stub, while LINQ to SQL's EntitySet.Add throws
            // ArgumentNullException.
            if (entity == null || _items.Contains(entity)) return;
            _items.Add(entity);
            if (_onAdd != null) _onAdd(entity);
        }

        public bool Remove(TEntity entity)
        {
            Load();
            if (!_items.Remove(entity)) return false;
            if (_onRemove != null) _onRemove(entity);
            return true;
        }

        public void Assign(IEnumerable<TEntity> entities)
        {
            if (ReferenceEquals(entities, this)) return;
            var incoming = entities == null ? new List<TEntity>() : new List<TEntity>(entities);
            Load();
            foreach (var old in _items.ToArray())
            {
                Remove(old);
            }
            foreach (var entity in incoming)
            {
                Add(entity);
            }
        }

        public IEnumerator<TEntity> GetEnumerator()
        {
            Load();
            return new List<TEntity>(_items).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public struct EntityRef<TEntity> where TEntity : class
    {
        private TEntity _entity;
        private bool _hasValue;
        private Func<TEntity> _loader;

        public EntityRef(TEntity entity)
        {
            _entity = entity;
            _hasValue = true;
            _loader = null;
        }

        internal EntityRef(Func<TEntity> loader)
        {
            _entity = null;
            _hasValue = false;
            _loader = loader;
        }

        public TEntity Entity
        {
            get
            {
                if (_loader != null)
                {
                    var loader = _loader;
                    _loader = null;
                    _entity = loader();
                    _hasValue = true;
                }
                return _entity;
            }
            set
            {
                _loader = null;
                _entity = value;
                _hasValue = true;
            }
        }

        public bool HasLoadedOrAssignedValue
        {
            get { return _hasValue; }
        }
    }
}
