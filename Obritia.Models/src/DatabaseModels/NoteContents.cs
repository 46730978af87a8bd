/*
 * Maps a LINQ to SQL table row that holds a note's content, a copy of it stored as ContentNoHTML,
 * and the row's own primary key Id, linked to its owning NoteItem through NoteId. Each setter
 * changes state only when the value actually differs. It raises PropertyChanging before the write
 * and PropertyChanged after it, so a DataContext can track the edit. The NoteItem setter keeps
 * both ends of the relation consistent: it moves this row between the old and new item's
 * NoteContents collections and copies the item's Id into NoteId.
 */
using System;
using System.ComponentModel;
using System.Data.Linq;
using System.Data.Linq.Mapping;

namespace Obritia.Models.DatabaseModels
{
	[Table()]
	public class NoteContents: INotifyPropertyChanging, INotifyPropertyChanged
	{
		public NoteContents()
		{
			this._NoteItem = default(EntityRef<NoteItem>);
		}
		
		/// <summary>
		/// One shared instance with an empty property name is passed to every PropertyChanging
		/// event, so no new arguments object is allocated per write.
		/// </summary>
		private static PropertyChangingEventArgs emptyChangingEventArgs = new PropertyChangingEventArgs(String.Empty);
	
		private string _NoteId;
		
		private string _Content;
		
		private string _ContentNoHTML;
		
		private string _Id;
		
		private EntityRef<NoteItem> _NoteItem;

		#region Columns

		[Column(Storage="_NoteId", CanBeNull=false)]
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
					// Once the NoteItem reference is loaded or assigned, NoteId can only change
					// through the NoteItem property; a direct change throws.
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
		
		[Column(Storage="_Content")]
		public string Content
		{
			get
			{
				return this._Content;
			}
			set
			{
				if ((this._Content != value))
				{
					this.SendPropertyChanging();
					this._Content = value;
					this.SendPropertyChanged("Content");
				}
			}
		}
		
		[Column(Storage="_ContentNoHTML")]
		public string ContentNoHTML
		{
			get
			{
				return this._ContentNoHTML;
			}
			set
			{
				if ((this._ContentNoHTML != value))
				{
					this.SendPropertyChanging();
					this._ContentNoHTML = value;
					this.SendPropertyChanged("ContentNoHTML");
				}
			}
		}
		
		[Column(Storage="_Id", CanBeNull=false, IsPrimaryKey=true)]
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
		#endregion
		
		#region Children
		
		[Association(Name="NoteItem_NoteContents", Storage="_NoteItem", ThisKey="NoteId", OtherKey="Id", IsForeignKey=true)]
		public NoteItem NoteItem
		{
			get
			{
				return this._NoteItem.Entity;
			}
			set
			{
				NoteItem previousValue = this._NoteItem.Entity;
				// Also runs when the value is unchanged but nothing is loaded yet, so a first
				// assignment of null still marks the reference as assigned.
				if (((previousValue != value) 
							|| (this._NoteItem.HasLoadedOrAssignedValue == false)))
				{
					this.SendPropertyChanging();
					if ((previousValue != null))
					{
						// The reference is cleared before this row leaves the old item's
						// collection.
						this._NoteItem.Entity = null;
						previousValue.NoteContents.Remove(this);
					}
					this._NoteItem.Entity = value;
					if ((value != null))
					{
						value.NoteContents.Add(this);
						// Writes the field rather than the NoteId property, because that setter
						// would throw now that the reference holds a value.
						this._NoteId = value.Id;
					}
					else
					{
						this._NoteId = default(string);
					}
					this.SendPropertyChanged("NoteItem");
				}
			}
		}
		#endregion
		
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
	}
}
