/*
 * In-memory record for one widget from the LTFFGetWidgetHome reply, built by
 * EvtManager.GetGeneralInformationWidgets. ToString shows the id and title.
 */
namespace SeldeTor
{
	public class GeneralInformation
	{
		public GeneralInformation() { }


		public GeneralInformation(int pId, string pTitle, string pSubtitle, string pContent, string pLg)
		{
			Id = pId;
			Title = pTitle;
			Subtitle = pSubtitle;
			Content = pContent;
			Lg = pLg;
		}

		public int Id { get; set; }
		public string Title { get; set; }
		public string Subtitle { get; set; }
		public string Content { get; set; }
		public string Lg { get; set; }

        public override string ToString()
		{
			return this.Id.ToString() + " - " + this.Title;
		}
	}
}
