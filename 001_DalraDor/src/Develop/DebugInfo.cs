/*
 * Collects debug text for the current script scene and reports scene selections and steps through
 * the manager's Publish calls under "DeveloperTool" and "Scene". Setting a new scene clears the
 * collected messages. GetDebugText returns an empty string until a scene name is set.
 * GetCurrentSceneText saves the label blocks of the task passed with the scene.
 */
using System.Text;
using System.Collections.Generic;
using DalraDor.Script;


namespace DalraDor.Develop
{
    public class DebugInfo
    {
        private DevelopManager manager;
        private List<string> MessageTexts = new List<string>();
        private string ScriptSceneName;
        private ScriptTask currentScriptTask;

        public DebugInfo(DevelopManager manager)
        {
            this.manager = manager;
        }

        /// <summary>
        /// Output is a line "#" plus the scene name, then one line per message in the order they
        /// were added.
        /// </summary>
        public string GetDebugText()
        {
            StringBuilder builder = new StringBuilder();
            if(!string.IsNullOrEmpty(ScriptSceneName))
            { 
                builder.AppendLine("#" + ScriptSceneName);
                foreach (var item in MessageTexts)
                {
                    builder.AppendLine(item);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// The task is optional; when it is left null, GetCurrentSceneText returns null until a
        /// later call passes a task.
        /// </summary>
        public void SetScriptScene(string sceneName, ScriptTask task = null)
        {
            ScriptSceneName = sceneName;
            DalraDor.Log("DebugInfo Scene : " + sceneName);
            ClearMessageText();

            currentScriptTask = task;

            manager.Publish("DeveloperTool", "Scene", "Select", sceneName);
        }

        public void SetScriptStep(string labelName)
        {
            manager.Publish("DeveloperTool", "Scene", "Step", labelName);
        }

        public void ClearMessageText()
        {
            MessageTexts.Clear();
        }

        public void AddMessageText(string text)
        {
            MessageTexts.Add(text);
        }

        public void AddMessageText(string[] texts)
        {
            foreach (var item in texts)
            {
                MessageTexts.Add(item);
            }
        }

        public byte[] GetCurrentSceneText()
        {
            if(currentScriptTask == null)
            {
                return null;
            }

            return currentScriptTask.LabelBlocks.Save();
        }
    }
}
