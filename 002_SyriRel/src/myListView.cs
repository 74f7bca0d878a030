namespace SyriRel
{
	using System.Collections;
	using System.Windows.Forms;

	/// <summary>
	/// The list of found documents that OutCsv writes out: each row is an Item holding where its
	/// document is, m_Id (the disc, or the index, it came from) and m_idxno (its record number
	/// there). Items and SelectedItems give the rows as Items.
	/// </summary>
	public class myListView : System.Windows.Forms.ListView
	{
		public class Item : ListViewItem
		{
			public int m_Id;
			public int m_idxno;

			public Item(string text, int id, int idxno) : base(text)
			{
				m_Id = id;
				m_idxno = idxno;
			}
		}

		public class ItemList
		{
			private IList m_list;

			public ItemList(IList list)
			{
				m_list = list;
			}
			public int Count
			{
				get { return m_list.Count; }
			}
			public Item this[int i]
			{
				get { return (Item)m_list[i]; }
			}
			public void Add(Item itm)
			{
				m_list.Add(itm);
			}
		}

		public new ItemList Items
		{
			get { return new ItemList(base.Items); }
		}
		public new ItemList SelectedItems
		{
			get { return new ItemList(base.SelectedItems); }
		}
	}
}
