/*
 * SQLite row holding one menu's raw JSON text under MenuId, built and stored by
 * EvtManager.GetCustomEvtMenuJSON.
 */
using System;
using SQLite;

namespace SeldeTor
{
	[Table("Menu")]
	public class Menu
	{
		[PrimaryKey]
		public String MenuId { get; set; }
		public String Json { get; set; }


		public Menu(string pMenuId, string pJson)
		{
			MenuId = pMenuId;
			Json = pJson;
		}

		public Menu() { }

		public override string ToString()
		{
			return MenuId;
		}
	}
}
