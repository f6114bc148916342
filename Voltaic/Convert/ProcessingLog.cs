using System;
using System.Collections.Generic;
using System.Text;

namespace Voltaic.Convert
{
    /// <summary>
    /// The stages of one conversion, each with the lines logged while it ran and how it ended.
    /// </summary>
    public class ProcessingLog
    {
        private class Stage
        {
            public String name;
            public String result;
            public List<String> lines = new List<String>();
        }

        private List<Stage> stages = new List<Stage>();

        public void startStage(String name)
        {
            Stage stage = new Stage();
            stage.name = name;
            stages.Add(stage);
        }

        /// <summary>
        /// A line logged before any stage starts opens an unnamed one.
        /// </summary>
        public void addLine(String line)
        {
            if (stages.Count == 0)
                startStage("");
            stages[stages.Count - 1].lines.Add(line);
        }

        public void endStage(String result)
        {
            if (stages.Count == 0)
                startStage("");
            stages[stages.Count - 1].result = result;
        }

        public String getText()
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < stages.Count; i++)
            {
                text.Append("Stage " + (i + 1) + ": " + stages[i].name + "\n");
                foreach (String line in stages[i].lines)
                    text.Append("\t" + line.TrimEnd('\n').Replace("\n", "\n\t") + "\n");
                if (stages[i].result != null)
                    text.Append("\t=> " + stages[i].result + "\n");
            }
            return text.ToString();
        }
    }
}
