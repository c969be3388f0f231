// Stand-in for the MSHTML COM library off Windows: the interfaces of the browser's document that
// the pages call, so that they compile. Nothing implements them here; on Windows the WebBrowser
// control hands in its real document.
using System.Collections;

namespace mshtml
{
    public interface HTMLDocument
    {
        IHTMLElement getElementById(string v);
        IHTMLElementCollection getElementsByTagName(string v);
        IHTMLWindow2 parentWindow { get; }
    }

    public interface IHTMLDocument2
    {
        IHTMLElement body { get; }
    }

    public interface IHTMLWindow2
    {
        IHTMLDocument2 document { get; }
        object frames { get; }
    }

    public interface IHTMLElement
    {
        string innerText { get; set; }
        string innerHTML { get; set; }
        void click();
    }

    public interface IHTMLElementCollection : IEnumerable
    {
    }

    public interface IHTMLDOMNode
    {
        IHTMLDOMNode parentNode { get; }
        IHTMLDOMNode removeChild(IHTMLDOMNode oldChild);
        object attributes { get; }
    }
}
