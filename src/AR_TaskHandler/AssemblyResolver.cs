/*
 * Resolves assemblies the runtime failed to bind by probing folders from a semicolon-separated
 * AssembliesPath value, read from application settings and then from the machine environment. The
 * handler normalizes these folders, matches the requested simple name against the executing
 * assembly's references, and loads the first probed file that exists. The two helpers guard the
 * settings lookup and turn a missing variable into an empty string.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.IO;
using System.Configuration;

namespace AR_TaskHandler
{
    class AssemblyResolver
    {
        #region Public methods

        internal static Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
        {
            //This handler is called only when the common language runtime tries to bind to the assembly and fails.
            String strTempAssmbPath = "";
            List<String> folderPath = new List<String>();
            String dllName = args.Name.Split(',')[0];

            // Checked first because the settings indexer throws for an undefined name; settings
            // folders are added before environment folders, so they are probed first.
            if (CheckPropertyExists("AssembliesPath"))
            {
                folderPath.AddRange(AR_TaskHandler.Properties.Settings.Default["AssembliesPath"].ToString().Split(';'));
            }

            string envVarPath = GetEnvironmentVar("AssembliesPath", EnvironmentVariableTarget.Machine);

            // An unset variable yields one empty entry, which the filter below removes.
            folderPath.AddRange(envVarPath.Split(';'));

            folderPath = folderPath.Where(s => !String.IsNullOrEmpty(s)).ToList();

            // Each folder gets a trailing backslash so the probe paths can be concatenated
            // directly: 'C:\libs' and 'C:\libs\' both become 'C:\libs\'.
            for(int i = 0; i < folderPath.Count; i++)
            {
                folderPath[i] = folderPath[i].Trim();

                if (!folderPath[i].EndsWith(@"\"))
                {
                    folderPath[i] += @"\";
                }

            }

            //Retrieve the list of referenced assemblies in an array of AssemblyName.
            AssemblyName[] RefAssemblies = Assembly.GetExecutingAssembly().GetReferencedAssemblies();

            Console.WriteLine("Running MyResolveEventHandler for: " + dllName + ".dll");

            bool found = false;
            //Loop through the array of referenced assembly names.
            foreach (AssemblyName strAssmbName in RefAssemblies)
            {
                
                //Check for the assembly names that have raised the "AssemblyResolve" event.
                if (strAssmbName.FullName.Substring(0, strAssmbName.FullName.IndexOf(",")) == dllName)
                {
                    //Build the path of the assembly from where it has to be loaded.                

                    foreach (String folder in folderPath)
                    {
                        strTempAssmbPath = folder + dllName + @"\" + strAssmbName.Version + @"\" + dllName + ".dll";
                        if (File.Exists(strTempAssmbPath))
                        {
                            found = true;
                            break;
                        }
                        else
                        {
                            strTempAssmbPath = folder + dllName + @"\" + dllName + ".dll";
                            if (File.Exists(strTempAssmbPath))
                            {
                                found = true;
                                break;
                            }
                            else
                            {
                                strTempAssmbPath = folder + dllName + ".dll";
                                if (File.Exists(strTempAssmbPath))
                                {
                                    found = true;
                                    break;
                                }
                            }
                        }
                    }

                    // Only the first matching reference is probed; a name this assembly does not
                    // reference leaves found false, so the handler returns null.
                    break;
                }
                
            }

            if(found) Console.WriteLine("Assembly '{0}' found in: {1}", dllName, strTempAssmbPath);
            
            if (!found) return null;
            // strTempAssmbPath holds the last path tried, so it is only meaningful when found is
            // true.
            return Assembly.LoadFrom(strTempAssmbPath);
        }

        public static bool CheckPropertyExists(string propertyName)
        {
            foreach (SettingsProperty currentProperty in AR_TaskHandler.Properties.Settings.Default.Properties)
            {
                string sname = currentProperty.Name.ToString();
                if (sname.Equals(propertyName))
                {
                    return true;
                }
            }
            return false;
        }
        #endregion

        #region Private methods

        private static string GetEnvironmentVar(string var, EnvironmentVariableTarget tgt)
        {
            // Process scope uses the one-argument overload and other scopes are read explicitly; a
            // null or empty value becomes String.Empty so callers can Split it without a null
            // check.
            string v = (tgt == EnvironmentVariableTarget.Process) ?
                          Environment.GetEnvironmentVariable(var) :
                          Environment.GetEnvironmentVariable(var, tgt);
            return (!String.IsNullOrEmpty(v)) ? v : String.Empty;
        }

        #endregion
    }
}
