/*
 * Records database activity in one XML file shared across the process through a lazily created
 * singleton. Log starts a new host entry and LogState adds child elements to the most recent one.
 * Both calls rewrite the whole file after each change while holding the same lock.
 */
using System;
using System.IO;
using System.Xml;

namespace ValvoVex.DataBase {

    public interface ILogger {
        void Log(string hostname, string state, string stmt = null);
        void LogState(string state, string stmt);
    }

    public class Logger : ILogger {
        private static string FILE = "moveITDB.log.xml";
        private static string PATH = @"C:\TEMP\";
        private static Logger log;
        private XmlElement lastElement;
        private readonly Object Locker = new Object();
        private static readonly Object InstanceLocker = new Object();

        /// <summary>
        /// An existing log file is loaded and appended to, so entries accumulate across runs.
        /// </summary>
        private Logger() {
            if (File.Exists(PATH + FILE))
                _doc.Load(PATH + FILE);
            else {
                XmlElement rootElement = _doc.CreateElement("valvoVex.DataBase");
                _doc.AppendChild(rootElement);
            }
        }

        /// <summary>
        /// Field initialisers run before the constructor body, so _doc already exists when the
        /// constructor loads or fills it.
        /// </summary>
        private XmlDocument _doc = new XmlDocument();
        
        public static Logger GetInstance() {
            lock (InstanceLocker) {
                if (log == null)
                    log = new Logger();
            }

            return log;
        }

        public void Log(string hostname, string state, string stmt) {
            lock (Locker) {
                // Remembered so that later LogState calls attach to this entry, even when they
                // come from another DB instance.
                lastElement = (XmlElement)_doc.DocumentElement.AppendChild(_doc.CreateElement("host"));
                lastElement.SetAttribute("Hostname", hostname);

                lastElement.AppendChild(_doc.CreateElement("State")).InnerText = state;
                if (stmt != null)
                    lastElement.AppendChild(_doc.CreateElement("Statement")).InnerText = stmt;

                _doc.Save(PATH + FILE);
            }
        }

        public void LogState(string state, string stmt) {
            lock (Locker) {
                if (lastElement != null) {
                    // state becomes the element name, such as ERROR or State, so it must be a
                    // valid XML name.
                    lastElement.AppendChild(_doc.CreateElement(state)).InnerText = stmt;
                    _doc.Save(PATH + FILE);
                } else
                    Log(state, stmt, null);
            }
        }
    }
}
