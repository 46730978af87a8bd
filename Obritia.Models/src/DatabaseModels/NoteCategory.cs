/*
 * Maps a category row and owns the in-memory collection of NoteItem rows whose CategoryId equals
 * this Id. Column properties raise PropertyChanging and PropertyChanged around each real change
 * for LINQ to SQL change tracking. The constructor wires attach and detach callbacks into the
 * EntitySet, so adding or removing an item also sets or clears that item's NoteCategory reference
 * and, through it, the item's CategoryId.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Obritia.Models.DatabaseModels
{
    [Table(Name = "")]
    public class NoteCategory : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// A shared instance with an empty property name, reused for every PropertyChanging raise
        /// from any category.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        private string _Id;

        private string _Name;

        private string _ParentId;

        private string _AccessLevel;

        private long _UserId;

        private string _Type;

        private string _Version;

        private int _SyncOperation;

        /// <summary>
        /// A child collection that stays empty until it is loaded or filled. Its callbacks make
        /// membership and each child's back reference move together.
        /// </summary>
        private EntitySet<NoteItem> _NoteItems;

        public NoteCategory()
        {
            // The set is created once here and never replaced, so these callbacks stay bound for
            // the object's lifetime.
            _NoteItems = new EntitySet<NoteItem>(new Action<NoteItem>(this.attach_NoteItems), new Action<NoteItem>(this.detach_NoteItems));
        }

        /// <summary>
        /// The primary key, and the value every child's CategoryId must hold.
        /// </summary>
        [Column(Storage = "_Id", CanBeNull = false, IsPrimaryKey = true)]
        public string Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                if ((this._Id != value))
                {
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        [Column(Storage = "_Name", CanBeNull = false)]
        public string Name
        {
            get
            {
                return this._Name;
            }
            set
            {
                if ((this._Name != value))
                {
                    this.SendPropertyChanging();
                    this._Name = value;
                    this.SendPropertyChanged("Name");
                }
            }
        }

        [Column(Storage = "_ParentId", CanBeNull = false)]
        public string ParentId
        {
            get
            {
                return this._ParentId;
            }
            set
            {
                if ((this._ParentId != value))
                {
                    this.SendPropertyChanging();
                    this._ParentId = value;
                    this.SendPropertyChanged("ParentId");
                }
            }
        }

        [Column(Storage = "_AccessLevel", CanBeNull = false)]
        public string AccessLevel
        {
            get
            {
                return this._AccessLevel;
            }
            set
            {
                if ((this._AccessLevel != value))
                {
                    this.SendPropertyChanging();
                    this._AccessLevel = value;
                    this.SendPropertyChanged("AccessLevel");
                }
            }
        }

        /// <summary>
        /// Held as a long here, while NoteItem keeps its UserId as a string.
        /// </summary>
        [Column(Storage = "_UserId")]
        public long UserId
        {
            get
            {
                return this._UserId;
            }
            set
            {
                if ((this._UserId != value))
                {
                    this.SendPropertyChanging();
                    this._UserId = value;
                    this.SendPropertyChanged("UserId");
                }
            }
        }

        [Column(Storage = "_Type", CanBeNull = false)]
        public string Type
        {
            get
            {
                return this._Type;
            }
            set
            {
                if ((this._Type != value))
                {
                    this.SendPropertyChanging();
                    this._Type = value;
                    this.SendPropertyChanged("Type");
                }
            }
        }

        [Column(Storage = "_Version", CanBeNull = false)]
        public string Version
        {
            get
            {
                return this._Version;
            }
            set
            {
                if ((this._Version != value))
                {
                    this.SendPropertyChanging();
                    this._Version = value;
                    this.SendPropertyChanged("Version");
                }
            }
        }

        [Column(Storage = "_SyncOperation")]
        public int SyncOperation
        {
            get
            {
                return this._SyncOperation;
            }
            set
            {
                if ((this._SyncOperation != value))
                {
                    this.SendPropertyChanging();
                    this._SyncOperation = value;
                    this.SendPropertyChanged("SyncOperation");
                }
            }
        }

        /// <summary>
        /// There is no IsForeignKey, so this is the parent side: this Id is matched against
        /// NoteItem.CategoryId, and the Name pairs it with NoteItem.NoteCategory.
        /// </summary>
        [Association(Name = "NoteCategory_NoteItem", Storage = "_NoteItems", ThisKey = "Id", OtherKey = "CategoryId")]
        public EntitySet<NoteItem> NoteItems
        {
            get
            {
                return this._NoteItems;
            }
            set
            {
                // Copies the given items into the existing set instead of swapping the instance,
                // which keeps the constructor's callbacks attached.
                this._NoteItems.Assign(value);
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging()
        {
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        /// <summary>
        /// Raises the category's own Changing event, then points the item at this category. The
        /// NoteItem setter copies this Id into the item's CategoryId.
        /// </summary>
        private void attach_NoteItems(NoteItem entity)
        {
            this.SendPropertyChanging();
            entity.NoteCategory = this;
        }

        private void detach_NoteItems(NoteItem entity)
        {
            this.SendPropertyChanging();
            // Clearing the back reference also sets the item's CategoryId to null.
            entity.NoteCategory = null;
        }
    }
}
