using System;
using System.Collections.Generic;
using System.Text;

namespace RentaRel.GuiAutomation.Description
{
    [System.Runtime.InteropServices.ComVisible(false)]
    [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
    public class JScriptDescriber : AutomationDescriber<String>
    {
        #region IAutomationDescriber

        /// <summary>
        /// Passes no variable dictionary, so the whole call chain is written out in full and no
        /// variables are declared.
        /// </summary>
        public override string ParseDescriptionResults(ObjectDescriptionNode descriptions)
        {
            // Return a single line of script with properly formed method calls
            return GetScriptLine(descriptions, null).Replace(
                "AutomationSystem", "GetAutomationSystem()");
        }

        public override string FormatScriptResults(DescriptionNodeCollection scriptDesc)
        {
            var descBuilder = new StringBuilder();
            
            var localVariables = new VarDictionary();

            // Each node becomes one script line, and later lines can reuse variables declared by
            // earlier ones.
            foreach (ObjectDescriptionNode objectDesc in scriptDesc.ExtractReusedNodes())
            {
                descBuilder.Append(GetScriptLine(objectDesc, localVariables));
                // Lines are separated by CRLF, and the last line is followed by one too.
                descBuilder.Append("\r\n");
            }

            return descBuilder.ToString().Replace(
                "AutomationSystem", "GetAutomationSystem()");
        }

        #endregion

        /// <summary>
        /// Returns a string that contains the full script for the specified method call with object references
        /// in a jscript file. The reference objects need to be recursively extracted and then the calling methods
        /// appended later.
        /// </summary>
        private static string GetScriptLine(ObjectDescriptionNode leafNode, VarDictionary localVariables)
        {
            var output = new StringBuilder();
            String variableName = null;
            // The variable is registered before the chain is walked, so the leaf's own hash code
            // already maps to it during the walk. A leaf emitted again uses the variable it has.
            if (leafNode.VariableFlag && localVariables != null && localVariables.GetVariable(leafNode.TargetObjectHashCode) == null)
            {
                variableName = localVariables.CreateVariable(leafNode);
                output.Append("var ");
                output.Append(variableName);
                output.Append(" = ");
            }  
            var methodStack = new Stack<ObjectDescriptionNode>();
            var parent = leafNode;

            while (parent != null)
            {
                if (localVariables != null && parent.VariableFlag)
                {
                    String localVar = localVariables.GetVariable(parent.TargetObjectHashCode);
                    // Skips the leaf's own new variable, which would otherwise produce "var x1 =
                    // x1;".
                    if (localVar != null && localVar != variableName)
                    {
                        output.Append(localVar);
                        // The variable replaces every ancestor, so output continues from it with a
                        // dot.
                        break; // The remaining part of the variable was already generated. Don't repeat it.
                    }
                }                
                methodStack.Push(parent);
                parent = parent.Parent;
            }

            // A Stack enumerates last-pushed first, so the root is written first and the leaf
            // last.
            foreach (ObjectDescriptionNode method in methodStack)
            {
                AddMethod(method, output);
            }

            // Terminate the method call
            output.Append(";");
            return output.ToString();
        }

        /// <summary>
        /// Formats a method appropriately for javascript
        /// </summary>
        private static void AddMethod(ObjectDescriptionNode Method, StringBuilder output)
        {
            // A dot is added unless output is empty or ends in the space after "var x = ", so the
            // chain starts straight after the assignment.
            if (output.Length > 0 && output[output.Length - 1] != ' ')
            {
                output.Append(".");
            }

            output.Append(Method.Name);

            // Non-method members are written as properties, without parentheses.
            if (Method.IsMethod)
            {
                output.Append("(");

                Object[] parameters = Method.GetParameters();

                if (parameters != null)
                {
                    for (int i = 0; i < parameters.Length; i++)
                    {
                        // Add a separator if this is not the first parameter
                        if (i > 0)
                        {
                            output.Append(",");
                        }

                        var param = parameters[i];
                        
                        if (param is String)
                        {
                            // Backslashes and quotes are escaped to keep the literal whole.
                            output.Append("\"");
                            output.Append(((String)param).Replace("\\", "\\\\").Replace("\"", "\\\""));
                            output.Append("\"");
                        }
                        else if (param is Boolean)
                        {
                            // Script booleans are lower case.
                            output.Append((Boolean)param ? "true" : "false");
                        }
                        else if (param == null)
                        {
                            // A null parameter is written as the script literal null.
                            output.Append("null");
                        }
                        else
                        {
                            output.Append(param.ToString());
                        }
                    }
                }

                output.Append(")");
            }
        }
        /// <summary>
        /// Manages a dictionary storing local variables. Each local variable is assigned to
        /// an object hash code. 
        /// </summary>
        private class VarDictionary
        {
            public VarDictionary()
            {
                _dictionary = new Dictionary<int, String>();
            }

            // Dictionary for a mapping between hash codes and variables in the local context of a point of generation of code.
            Dictionary<int, String> _dictionary;

            public String CreateVariable(ObjectDescriptionNode vNode)
            {
                int suffix = 1;

                // A zero hash code is rejected because it cannot key a variable.
                if (vNode == null || vNode.TargetObjectHashCode == 0)
                    throw new ArgumentException("vNode argument is null or returns a non-existent object.");

                String prefix = vNode.SuggestedVariableName;
                // Finds the lowest unused suffix starting at 1. For example, with "window1" taken,
                // the result is "window2".
                for (; _dictionary.ContainsValue(prefix + suffix.ToString()); suffix++) ;
                String varName = prefix + suffix.ToString();
                // Dictionary.Add throws if this hash code already has a variable.
                _dictionary.Add(vNode.TargetObjectHashCode, varName);

                return varName;
            }

            public String GetVariable(int hashCode)
            {
                String var;

                if (_dictionary.TryGetValue(hashCode, out var))
                    return var;

                // Null signals that no variable exists for this object.
                return null;
            }
        }
    }
}
