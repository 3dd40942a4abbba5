using System;
using System.Collections.Generic;
using System.IO;

namespace AlneRio.MSTestRunner
{
    /// <summary>
    /// This class is based on the internal class of:
    /// Microsoft.VisualStudio.TestTools.Execution.ItemDeployer
    /// in namespace:
    /// Microsoft.VisualStudio.QualityTools.ExecutionCommon.dll.
    /// </summary>
    public class ItemDeployer : IDisposable
    {
        protected ItemDeployer(string deploymentDirectory)
            : this(null, deploymentDirectory)
        {
        }

        public ItemDeployer(IList<string> sourceDirectories, string deploymentDirectory)
        {
            this.sourceDirectories = sourceDirectories;
            this.deploymentDirectory = deploymentDirectory;
            DeployedFiles = new List<string>();
        }

        protected virtual IList<string> SourceDirectories
        {
            get
            {
                return sourceDirectories;
            }
        }

        public IList<string> DeployedFiles { get; private set; }

        #region IDisposable Members #########################################

        public void Dispose()
        {
            foreach (string deployedFile in DeployedFiles)
            {
                try
                {
                    File.Delete(deployedFile);
                }
                catch (Exception e)
                {
                    new System.Diagnostics.DefaultTraceListener().WriteLine(e);
                }
            }
        }
        #endregion

        public bool TryDeployItem(string path, string outputDirectory, out string errorMessage)
        {
            //
            // If the path is an environment variable, replace it with the actual value.
            //
            string effectivePath = Environment.ExpandEnvironmentVariables(path);

            //
            // The algorithm handles three cases:
            // 1) The item's path is already absolute.
            // 2) The item's path is relative, and the test run was created from a test project file and "Copy to Output Directory" is "Do not copy".
            // 3) The item's path is relative, and the test run was created from a test container file.
            //
            string sourcePath = findFile(effectivePath);
            if (sourcePath == null)
            {
                errorMessage = string.Format("Deployment item issue. Could not find file '{0}'.", effectivePath);
                return false;
            }

            string targetDirectory = deploymentDirectory;
            if (outputDirectory != null)
            {
                targetDirectory = Path.Combine(targetDirectory, outputDirectory);
            }

            string fileName = Path.GetFileName(effectivePath);
            string targetPath = Path.Combine(targetDirectory, fileName);
            if (sourcePath.ToLowerInvariant() != targetPath.ToLowerInvariant())
            {
                //
                // Only copy the source file if it is different. This can happen in the authoring environment when:
                // - The test project is linked as a solution folder into the test container project.
                //
                if (!DeployedFiles.Contains(targetPath))
                {
                    try
                    {
                        Directory.CreateDirectory(targetDirectory);
                        File.Copy(sourcePath, targetPath, true);
                        FileInfo fileInfo = new FileInfo(targetPath);
                        if (fileInfo.IsReadOnly)
                        {
                            fileInfo.IsReadOnly = false;
                        }
                    }
                    catch (Exception ex)
                    {
                        errorMessage = string.Format("Deployment item issue. Could not copy '{0}' to '{1}'. {2}: {3}", sourcePath, targetPath, ex.GetType().FullName, ex.Message);
                        return false;
                    }
                    DeployedFiles.Add(targetPath);
                }
            }
            errorMessage = null;
            return true;
        }

        private string findFile(string path)
        {
            foreach (string directory in SourceDirectories)
            {
                string filePath = Path.Combine(directory, path);
                if (File.Exists(filePath))
                {
                    return filePath;
                }
            }
            return null;
        }

        private IList<string> sourceDirectories;

        private string deploymentDirectory;
    }
}
