using Autodesk.Productstream.Compass.Webserver.Configuration.WebViews;

namespace Autodesk.Productstream.Compass.Webserver.Application
{
    /// <summary>
    /// An edit window: the record it focuses is the parent record of the views inside it.
    /// </summary>
    public class EditWindowElement : ContentElement
    {
        public EditWindowElement(WebElement parentElement, View view)
            : base("EditWindow", parentElement, view)
        {
        }
    }
}
