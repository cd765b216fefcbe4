/*
 * Declares the dispatch interfaces exposed to page script: a root object whose App property gives
 * the object with testFunction.
 */
using System.Runtime.InteropServices;

namespace MitaLia
{
    /// <summary>
    /// What page script reaches through window.external.App.
    /// </summary>
    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IApp
    {
        void testFunction(string url);
    }

    [ComVisible(true)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface ITestObject
    {
        IApp App { get; }
    }
}
