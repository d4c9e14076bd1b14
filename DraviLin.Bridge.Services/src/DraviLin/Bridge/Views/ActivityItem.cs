/*
 * Plain text holder for one activity entry, with each field defaulting to empty.
 */
namespace DraviLin.Bridge.Views
{
    public class ActivityItem
    {
        public string Icon { get; set; } = "";
        public string Message { get; set; } = "";
        public string Time { get; set; } = "";
    }
}
