/*
 * Reads and writes the whole task list as one XML document through a single shared serializer, so
 * each Save replaces what the next Load returns.
 */
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace ADReportingLib.Config
{
    /// <summary>
    /// The scheduled tasks, kept in one XML file in the application's base folder; no file
    /// means no tasks.
    /// </summary>
    public class TaskConfig
    {
        /// <summary>
        /// Built from the base folder rather than the working directory, so Load and Save reach the
        /// same file wherever the process starts.
        /// </summary>
        private static readonly string FilePath = Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, "Tasks.xml");
        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(TaskConfig));

        public List<ScheduleTask> TaskList { get; set; } = new List<ScheduleTask>();

        public static TaskConfig Load()
        {
            if (!File.Exists(FilePath))
            {
                return new TaskConfig();
            }
            using (var stream = File.OpenRead(FilePath))
            {
                // Malformed XML makes Deserialize throw rather than return an empty list.
                return (TaskConfig)Serializer.Deserialize(stream);
            }
        }

        public void Save()
        {
            // File.Create truncates an existing file, so tasks removed from the list do not
            // linger.
            using (var stream = File.Create(FilePath))
            {
                Serializer.Serialize(stream, this);
            }
        }
    }
}
