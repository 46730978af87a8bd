/*
 * Maps a note row that sits between a parent NoteCategory and two child collections,
 * NoteAttachment and NoteContents. Every column setter skips equal values and otherwise raises
 * PropertyChanging before and PropertyChanged after the write, which LINQ to SQL uses for change
 * tracking. The category link is kept as both the CategoryId key and the _NoteCategory reference.
 * The NoteCategory setter and the category's own callbacks keep those two in step. The child sets
 * use attach and detach callbacks that set or clear each child's NoteItem reference whenever the
 * child is added to or removed from a set.
 */
namespace Obritia.Models.DatabaseModels
{
    using System;
    using System.ComponentModel;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;

    [Table(Name = "")]
    public class NoteItem : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// Reused for every PropertyChanging raise; its empty name tells listeners that something
        /// on the note is about to change, not what.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        private string _Id;

        private string _Title;

        private string _CategoryId;

        private string _UserId;

        private string _SourceUrl;

        private string _Tags;

        private string _CreateTime;

        private string _UpdateTime;

        private bool _Deleted;

        private bool _Encrypted;

        private string _Password;

        private string _PasswordHint;

        private string _Version;

        private string _Importance;

        private string _ContentSummary;

        private string _ContentChecksum;

        private int _SyncOperation;

        private bool _HasImageAttachment;

        private string _FirstImageUrl;

        /// <summary>
        /// Both child collections are keyed by this Id through each child's NoteId.
        /// </summary>
        private EntitySet<NoteAttachment> _NoteAttachments;

        private EntitySet<NoteContents> _NoteContents;

        /// <summary>
        /// Stays in the unloaded, unassigned state until the category is loaded or NoteCategory is
        /// set; after that, CategoryId can no longer be written directly.
        /// </summary>
        private EntityRef<NoteCategory> _NoteCategory;

        public NoteItem()
        {
            this._NoteAttachments = new EntitySet<NoteAttachment>(new Action<NoteAttachment>(this.attach_NoteAttachments), new Action<NoteAttachment>(this.detach_NoteAttachments));
            // Each set gets its own pair of callbacks, so attachments and contents update their
            // back references independently.
            this._NoteContents = new EntitySet<NoteContents>(new Action<NoteContents>(this.attach_NoteContents), new Action<NoteContents>(this.detach_NoteContents));
            this._NoteCategory = default(EntityRef<NoteCategory>);
        }

        /// <summary>
        /// The primary key for notes, and the value that attachments and contents copy into their
        /// NoteId.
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

        [Column(Storage = "_Title", CanBeNull = false)]
        public string Title
        {
            get
            {
                return this._Title;
            }
            set
            {
                if ((this._Title != value))
                {
                    this.SendPropertyChanging();
                    this._Title = value;
                    this.SendPropertyChanged("Title");
                }
            }
        }

        [Column(Storage = "_CategoryId", CanBeNull = false)]
        public string CategoryId
        {
            get
            {
                return this._CategoryId;
            }
            set
            {
                if ((this._CategoryId != value))
                {
                    // Once a category reference exists, writing a different key would split the
                    // key from the reference, so it throws. Reassign NoteCategory instead, which
                    // rewrites _CategoryId itself.
                    if (this._NoteCategory.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._CategoryId = value;
                    this.SendPropertyChanged("CategoryId");
                }
            }
        }

        [Column(Storage = "_UserId", CanBeNull = false)]
        public string UserId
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

        /// <summary>
        /// SourceUrl and Tags carry no CanBeNull = false, so null is accepted for them.
        /// </summary>
        [Column(Storage = "_SourceUrl")]
        public string SourceUrl
        {
            get
            {
                return this._SourceUrl;
            }
            set
            {
                if ((this._SourceUrl != value))
                {
                    this.SendPropertyChanging();
                    this._SourceUrl = value;
                    this.SendPropertyChanged("SourceUrl");
                }
            }
        }

        [Column(Storage = "_Tags")]
        public string Tags
        {
            get
            {
                return this._Tags;
            }
            set
            {
                if ((this._Tags != value))
                {
                    this.SendPropertyChanging();
                    this._Tags = value;
                    this.SendPropertyChanged("Tags");
                }
            }
        }

        /// <summary>
        /// Times are kept as text, and the setter compares them ordinally, so two spellings of the
        /// same instant count as a change and raise events.
        /// </summary>
        [Column(Storage = "_CreateTime", CanBeNull = false)]
        public string CreateTime
        {
            get
            {
                return this._CreateTime;
            }
            set
            {
                if ((this._CreateTime != value))
                {
                    this.SendPropertyChanging();
                    this._CreateTime = value;
                    this.SendPropertyChanged("CreateTime");
                }
            }
        }

        [Column(Storage = "_UpdateTime", CanBeNull = false)]
        public string UpdateTime
        {
            get
            {
                return this._UpdateTime;
            }
            set
            {
                if ((this._UpdateTime != value))
                {
                    this.SendPropertyChanging();
                    this._UpdateTime = value;
                    this.SendPropertyChanged("UpdateTime");
                }
            }
        }

        /// <summary>
        /// Setting this only flips the column and raises events; it removes nothing from the
        /// category or from the child sets.
        /// </summary>
        [Column(Storage = "_Deleted")]
        public bool Deleted
        {
            get
            {
                return this._Deleted;
            }
            set
            {
                if ((this._Deleted != value))
                {
                    this.SendPropertyChanging();
                    this._Deleted = value;
                    this.SendPropertyChanged("Deleted");
                }
            }
        }

        /// <summary>
        /// Like Deleted, this is a plain flag column; setting it does not alter Password,
        /// PasswordHint or any content.
        /// </summary>
        [Column(Storage = "_Encrypted")]
        public bool Encrypted
        {
            get
            {
                return this._Encrypted;
            }
            set
            {
                if ((this._Encrypted != value))
                {
                    this.SendPropertyChanging();
                    this._Encrypted = value;
                    this.SendPropertyChanged("Encrypted");
                }
            }
        }

        [Column(Storage = "_Password")]
        public string Password
        {
            get
            {
                return this._Password;
            }
            set
            {
                if ((this._Password != value))
                {
                    this.SendPropertyChanging();
                    this._Password = value;
                    this.SendPropertyChanged("Password");
                }
            }
        }

        [Column(Storage = "_PasswordHint")]
        public string PasswordHint
        {
            get
            {
                return this._PasswordHint;
            }
            set
            {
                if ((this._PasswordHint != value))
                {
                    this.SendPropertyChanging();
                    this._PasswordHint = value;
                    this.SendPropertyChanged("PasswordHint");
                }
            }
        }

        /// <summary>
        /// Versions are compared as strings, so "2" and "02" count as different values.
        /// </summary>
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

        [Column(Storage = "_Importance", CanBeNull = false)]
        public string Importance
        {
            get
            {
                return this._Importance;
            }
            set
            {
                if ((this._Importance != value))
                {
                    this.SendPropertyChanging();
                    this._Importance = value;
                    this.SendPropertyChanged("Importance");
                }
            }
        }

        [Column(Storage = "_ContentSummary")]
        public string ContentSummary
        {
            get
            {
                return this._ContentSummary;
            }
            set
            {
                if ((this._ContentSummary != value))
                {
                    this.SendPropertyChanging();
                    this._ContentSummary = value;
                    this.SendPropertyChanged("ContentSummary");
                }
            }
        }

        [Column(Storage = "_ContentChecksum")]
        public string ContentChecksum
        {
            get
            {
                return this._ContentChecksum;
            }
            set
            {
                if ((this._ContentChecksum != value))
                {
                    this.SendPropertyChanging();
                    this._ContentChecksum = value;
                    this.SendPropertyChanged("ContentChecksum");
                }
            }
        }

        /// <summary>
        /// The int is stored and compared exactly as given; nothing in this class interprets its
        /// value.
        /// </summary>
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
        /// Kept separately from NoteAttachments and never derived from it here, so it changes only
        /// when assigned.
        /// </summary>
        [Column(Storage = "_HasImageAttachment", CanBeNull = false)]
        public bool HasImageAttachment
        {
            get
            {
                return this._HasImageAttachment;
            }
            set
            {
                if ((this._HasImageAttachment != value))
                {
                    this.SendPropertyChanging();
                    this._HasImageAttachment = value;
                    this.SendPropertyChanged("HasImageAttachment");
                }
            }
        }

        /// <summary>
        /// Unlike SourceUrl, this string column is marked non-null in the mapping.
        /// </summary>
        [Column(Storage = "_FirstImageUrl", CanBeNull = false)]
        public string FirstImageUrl
        {
            get
            {
                return this._FirstImageUrl;
            }
            set
            {
                if ((this._FirstImageUrl != value))
                {
                    this.SendPropertyChanging();
                    this._FirstImageUrl = value;
                    this.SendPropertyChanged("FirstImageUrl");
                }
            }
        }

        [Association(Name = "NoteItem_NoteAttachment", Storage = "_NoteAttachments", ThisKey = "Id", OtherKey = "NoteId")]
        public EntitySet<NoteAttachment> NoteAttachments
        {
            get
            {
                return this._NoteAttachments;
            }
            set
            {
                // Replaces the set's contents without replacing the set, so attach_NoteAttachments
                // and detach_NoteAttachments stay wired.
                this._NoteAttachments.Assign(value);
            }
        }

        [Association(Name = "NoteItem_NoteContents", Storage = "_NoteContents", ThisKey = "Id", OtherKey = "NoteId")]
        public EntitySet<NoteContents> NoteContents
        {
            get
            {
                return this._NoteContents;
            }
            set
            {
                // Same pattern as NoteAttachments, with the NoteContents callbacks.
                this._NoteContents.Assign(value);
            }
        }

        /// <summary>
        /// IsForeignKey makes this the child side of the category link: CategoryId here is matched
        /// to NoteCategory.Id.
        /// </summary>
        [Association(Name = "NoteCategory_NoteItem", Storage = "_NoteCategory", ThisKey = "CategoryId", OtherKey = "Id", IsForeignKey = true)]
        public NoteCategory NoteCategory
        {
            get
            {
                return this._NoteCategory.Entity;
            }
            set
            {
                NoteCategory previousValue = this._NoteCategory.Entity;
                // The second test lets a first assignment of null still mark the reference as
                // assigned.
                if (((previousValue != value)
                            || (this._NoteCategory.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // Clearing the reference before Remove matters. Remove calls
                        // detach_NoteItems on the old category, which sets NoteCategory = null on
                        // this note; because the entity is already null and the flag already true,
                        // that nested call is a no-op, so the two setters do not recurse.
                        this._NoteCategory.Entity = null;
                        previousValue.NoteItems.Remove(this);
                    }
                    this._NoteCategory.Entity = value;
                    if ((value != null))
                    {
                        // Add calls attach_NoteItems, which assigns NoteCategory = value again;
                        // the entity already equals value, so the nested call returns at once.
                        value.NoteItems.Add(this);
                        // The field is written directly because the CategoryId setter would throw
                        // now. Example: moving a note from category "x" to category "y" takes it
                        // out of x's set, puts it into y's, and changes _CategoryId from "x" to
                        // "y", with a single "NoteCategory" Changed event from this note.
                        this._CategoryId = value.Id;
                    }
                    else
                    {
                        // With no category, the key is cleared to null as well.
                        this._CategoryId = default(string);
                    }
                    this.SendPropertyChanged("NoteCategory");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging()
        {
            // A null check, since no handler may be subscribed.
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                // A new args object per raise, because it carries the changed property's name.
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        private void attach_NoteAttachments(NoteAttachment entity)
        {
            // Raises the note's own Changing event first, then points the attachment at this note.
            // Its NoteItem setter copies this Id into the attachment's NoteId.
            this.SendPropertyChanging();
            entity.NoteItem = this;
        }

        private void detach_NoteAttachments(NoteAttachment entity)
        {
            this.SendPropertyChanging();
            // Clearing the attachment's reference also clears its NoteId to null.
            entity.NoteItem = null;
        }

        private void attach_NoteContents(NoteContents entity)
        {
            this.SendPropertyChanging();
            // Assigns this note as the content row's back reference when the row joins the
            // NoteContents set.
            entity.NoteItem = this;
        }

        private void detach_NoteContents(NoteContents entity)
        {
            this.SendPropertyChanging();
            // Clears the content row's back reference when it leaves the set; the note's Changing
            // event fires first, as with attachments.
            entity.NoteItem = null;
        }
    }
}
