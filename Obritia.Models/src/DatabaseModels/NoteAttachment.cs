/*
 * Maps one attachment row for the LINQ to SQL DataContext and keeps that row's link to its parent
 * NoteItem consistent in memory. Each column property raises PropertyChanging before a write and
 * PropertyChanged after it, so the context's change tracker and any bound UI see edits. The parent
 * link is stored twice: as the NoteId key column and as the _NoteItem reference. The NoteItem
 * setter and NoteItem's attach and detach callbacks update both sides together. Once the reference
 * has been loaded or assigned, NoteId can only change through NoteItem.
 */
namespace Obritia.Models.DatabaseModels
{
    using System;
    using System.ComponentModel;
    using System.Data.Linq;
    using System.Data.Linq.Mapping;

    [Table(Name = "")]
    public class NoteAttachment : INotifyPropertyChanging, INotifyPropertyChanged
    {
        /// <summary>
        /// One instance is shared by every object of this class and reused on each PropertyChanging
        /// raise, so no allocation happens per change. Its property name is empty, so listeners
        /// learn only that the object is about to change, not which member.
        /// </summary>
        private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);

        private string _Id;

        private string _NoteId;

        private string _FileName;

        private string _Type;

        private long _FileSize;

        private string _UploadTime;

        private string _Url;

        private string _Checksum;

        private string _Version;

        private string _PreNoteVersion;

        private string _NoteVersion;

        private string _LocalFilePath;

        private int _SyncOperation;

        private string _LocalId;

        /// <summary>
        /// A default EntityRef has HasLoadedOrAssignedValue false. It turns true once LINQ to SQL
        /// loads the parent or the NoteItem setter runs, and that flag is what locks NoteId.
        /// </summary>
        private EntityRef<NoteItem> _NoteItem;

        public NoteAttachment()
        {
            this._NoteItem = default(EntityRef<NoteItem>);
        }

        [Column(Storage = "_Id", CanBeNull = false)]
        public string Id
        {
            get
            {
                return this._Id;
            }
            set
            {
                // String != compares values ordinally, so assigning an equal string raises no
                // events and the tracker records nothing.
                if ((this._Id != value))
                {
                    // Changing fires before the field is written so a listener can still capture
                    // the old state, and Changed fires after with the property name. Every column
                    // setter below keeps this order.
                    this.SendPropertyChanging();
                    this._Id = value;
                    this.SendPropertyChanged("Id");
                }
            }
        }

        [Column(Storage = "_NoteId", CanBeNull = false)]
        public string NoteId
        {
            get
            {
                return this._NoteId;
            }
            set
            {
                if ((this._NoteId != value))
                {
                    // When a parent reference is present, a direct key edit could make NoteId and
                    // NoteItem.Id disagree, so it throws instead. Assigning NoteItem rewrites the
                    // key itself.
                    if (this._NoteItem.HasLoadedOrAssignedValue)
                    {
                        throw new System.Data.Linq.ForeignKeyReferenceAlreadyHasValueException();
                    }
                    this.SendPropertyChanging();
                    this._NoteId = value;
                    this.SendPropertyChanged("NoteId");
                }
            }
        }

        [Column(Storage = "_FileName", CanBeNull = false)]
        public string FileName
        {
            get
            {
                return this._FileName;
            }
            set
            {
                if ((this._FileName != value))
                {
                    this.SendPropertyChanging();
                    this._FileName = value;
                    this.SendPropertyChanged("FileName");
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

        /// <summary>
        /// A long column with no CanBeNull setting; a new object starts at 0.
        /// </summary>
        [Column(Storage = "_FileSize")]
        public long FileSize
        {
            get
            {
                return this._FileSize;
            }
            set
            {
                if ((this._FileSize != value))
                {
                    this.SendPropertyChanging();
                    this._FileSize = value;
                    this.SendPropertyChanged("FileSize");
                }
            }
        }

        [Column(Storage = "_UploadTime", CanBeNull = false)]
        public string UploadTime
        {
            get
            {
                return this._UploadTime;
            }
            set
            {
                if ((this._UploadTime != value))
                {
                    this.SendPropertyChanging();
                    this._UploadTime = value;
                    this.SendPropertyChanged("UploadTime");
                }
            }
        }

        [Column(Storage = "_Url", CanBeNull = false)]
        public string Url
        {
            get
            {
                return this._Url;
            }
            set
            {
                if ((this._Url != value))
                {
                    this.SendPropertyChanging();
                    this._Url = value;
                    this.SendPropertyChanged("Url");
                }
            }
        }

        [Column(Storage = "_Checksum", CanBeNull = false)]
        public string Checksum
        {
            get
            {
                return this._Checksum;
            }
            set
            {
                if ((this._Checksum != value))
                {
                    this.SendPropertyChanging();
                    this._Checksum = value;
                    this.SendPropertyChanged("Checksum");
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

        /// <summary>
        /// This column, NoteVersion and LocalFilePath have no CanBeNull = false, so the mapping
        /// accepts null for them, unlike the string columns above.
        /// </summary>
        [Column(Storage = "_PreNoteVersion")]
        public string PreNoteVersion
        {
            get
            {
                return this._PreNoteVersion;
            }
            set
            {
                if ((this._PreNoteVersion != value))
                {
                    this.SendPropertyChanging();
                    this._PreNoteVersion = value;
                    this.SendPropertyChanged("PreNoteVersion");
                }
            }
        }

        [Column(Storage = "_NoteVersion")]
        public string NoteVersion
        {
            get
            {
                return this._NoteVersion;
            }
            set
            {
                if ((this._NoteVersion != value))
                {
                    this.SendPropertyChanging();
                    this._NoteVersion = value;
                    this.SendPropertyChanged("NoteVersion");
                }
            }
        }

        [Column(Storage = "_LocalFilePath")]
        public string LocalFilePath
        {
            get
            {
                return this._LocalFilePath;
            }
            set
            {
                if ((this._LocalFilePath != value))
                {
                    this.SendPropertyChanging();
                    this._LocalFilePath = value;
                    this.SendPropertyChanged("LocalFilePath");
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
        /// The primary key is LocalId, not Id. The context identifies and tracks rows by this
        /// value, while Id is an ordinary non-null column.
        /// </summary>
        [Column(Storage = "_LocalId", CanBeNull = false, IsPrimaryKey = true)]
        public string LocalId
        {
            get
            {
                return this._LocalId;
            }
            set
            {
                if ((this._LocalId != value))
                {
                    this.SendPropertyChanging();
                    this._LocalId = value;
                    this.SendPropertyChanged("LocalId");
                }
            }
        }

        /// <summary>
        /// IsForeignKey marks this as the child side. ThisKey NoteId is matched to NoteItem.Id, and
        /// the shared Name pairs it with NoteItem.NoteAttachments.
        /// </summary>
        [Association(Name = "NoteItem_NoteAttachment", Storage = "_NoteItem", ThisKey = "NoteId", OtherKey = "Id", IsForeignKey = true)]
        public NoteItem NoteItem
        {
            get
            {
                return this._NoteItem.Entity;
            }
            set
            {
                NoteItem previousValue = this._NoteItem.Entity;
                // The second test lets the first assignment run even when the value equals the
                // current null entity, which marks the reference as assigned.
                if (((previousValue != value)
                            || (this._NoteItem.HasLoadedOrAssignedValue == false)))
                {
                    this.SendPropertyChanging();
                    if ((previousValue != null))
                    {
                        // The reference is cleared before leaving the old parent's set. Remove
                        // calls NoteItem's detach_NoteAttachments, which sets NoteItem = null back
                        // on this object; the entity is already null and the flag already true, so
                        // that nested call changes nothing and the loop stops.
                        this._NoteItem.Entity = null;
                        previousValue.NoteAttachments.Remove(this);
                    }
                    this._NoteItem.Entity = value;
                    if ((value != null))
                    {
                        // Add calls the parent's attach_NoteAttachments, which assigns NoteItem =
                        // value again. _NoteItem.Entity already equals value, so the nested set
                        // returns at once.
                        value.NoteAttachments.Add(this);
                        // The field is written directly because the NoteId setter would throw now
                        // that the reference is assigned. Example: moving from a note with Id "a"
                        // to one with Id "b" removes this from the first set, adds it to the
                        // second, and changes _NoteId from "a" to "b". This object raises only one
                        // Changing event and one "NoteItem" Changed event.
                        this._NoteId = value.Id;
                    }
                    else
                    {
                        // Detaching from any parent clears the key to null as well.
                        this._NoteId = default(string);
                    }
                    this.SendPropertyChanged("NoteItem");
                }
            }
        }

        public event PropertyChangingEventHandler PropertyChanging;

        public event PropertyChangedEventHandler PropertyChanged;

        protected virtual void SendPropertyChanging()
        {
            // The event is null when nobody has subscribed, so raising without this check would
            // throw.
            if ((this.PropertyChanging != null))
            {
                this.PropertyChanging(this, emptyChangingEventArgs);
            }
        }

        protected virtual void SendPropertyChanged(String propertyName)
        {
            if ((this.PropertyChanged != null))
            {
                // Unlike the changing args, a fresh args object is built here because it carries
                // the property name.
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
