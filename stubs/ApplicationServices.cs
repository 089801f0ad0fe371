// Stand-in for the CAD host's API (Autodesk.AutoCAD.ApplicationServices and .Core): the document
// manager, documents and the application's messages. A document reads its command line from a
// script and writes to an output, which the host example hands in.
using System;
using System.IO;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public delegate void DocumentCollectionEventHandler(object sender, DocumentCollectionEventArgs e);

    public class DocumentCollectionEventArgs : EventArgs
    {
        internal DocumentCollectionEventArgs(Document document)
        {
            Document = document;
        }

        internal Document Document { get; }
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class Document
    {
        /// <summary>Stand-in only: a document on a drawing, with its command line's script and output.</summary>
        public Document(string name, Database database, TextReader script, TextWriter output)
        {
            Name = name;
            Database = database;
            Editor = new Editor(this, script, output);
        }

        public string Name { get; }
        public Database Database { get; }
        public Editor Editor { get; }

        public DocumentLock LockDocument() => new DocumentLock();

        /// <summary>Queues the text as command-line input, read before the rest of the script.</summary>
        public void SendStringToExecute(string command, bool activate, bool wrapUpInactiveDoc, bool echoCommand)
        {
            Editor.Queue(command);
        }
    }

    public class DocumentCollection
    {
        private Document _active;

        public event DocumentCollectionEventHandler DocumentActivated;

        public event DocumentCollectionEventHandler DocumentToBeDeactivated;

        public Document MdiActiveDocument
        {
            get => _active;
            set
            {
                if (_active != null)
                {
                    DocumentToBeDeactivated?.Invoke(this, new DocumentCollectionEventArgs(_active));
                }
                _active = value;
                if (value != null)
                {
                    DocumentActivated?.Invoke(this, new DocumentCollectionEventArgs(value));
                }
            }
        }
    }

    public static class Application
    {
        public static DocumentCollection DocumentManager => Core.Application.DocumentManager;
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static event EventHandler BeginQuit;

        public static event EventHandler Idle;

        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        public static Autodesk.AutoCAD.Windows.Window MainWindow { get; } = new Autodesk.AutoCAD.Windows.Window();

        /// <summary>There is no dialog here: the message goes to the command line.</summary>
        public static void ShowAlertDialog(string message)
        {
            Write("\n" + message + "\n");
        }

        /// <summary>There is no screen to refresh.</summary>
        public static void UpdateScreen()
        {
        }

        /// <summary>Stand-in only: the host waits for a command.</summary>
        public static void RaiseIdle()
        {
            Idle?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Stand-in only: the host is quitting.</summary>
        public static void Quit()
        {
            BeginQuit?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>Writes to the active document's command line, or to standard output.</summary>
        internal static void Write(string text)
        {
            Document document = DocumentManager.MdiActiveDocument;
            if (document != null)
            {
                document.Editor.Write(text);
            }
            else
            {
                Console.Out.Write(text);
            }
        }
    }
}
