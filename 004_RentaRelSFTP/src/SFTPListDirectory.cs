/*
 * Lists remote entries that match a mask, with files and directories each included by their own
 * flag. Each name is logged as a verbose message inside a message group. Names can be the short or
 * the long form, and "." and ".." can be dropped. The collected names, one per line, go into a
 * variable when LogListingToVariable expands to a name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using SBSftpCommon;
using RentaRel.CustomActionApi;

namespace RentaRel.SFTP
{
    public class SFTPListDirectory : FBSFTPBase
    {
        protected override bool OnExecute(FBSFTPObject connectionObject)
        {
            //make sure we have a trailing part of path for parsing when not downloading files individually
            var remotePath = FBSFTPUtils.IncludeTrailingSlash(ExpandProperty("RemotePath"));
            var remoteMask = ExpandProperty("RemoteMask");
            var caseSensitive = (bool) GetProperty("CaseSensitive");
            var includeFiles = (bool) GetProperty("IncludeFiles");
            var includeDirectories = (bool) GetProperty("IncludeDirectories");
            var suppressParentDirs = (bool) GetProperty("SuppressParentDirectories");
            var longFilenames = (bool) GetProperty("LongFilenames");
            // The variable name is expanded here, so it can itself come from another variable.
            var varname = ExpandProperty("LogListingToVariable");

            StartMessageGroup("Listing files in: " + remotePath + remoteMask);
            try
            {
                IEnumerable<TElSftpFileInfo> files;
                try
                {
                    files = connectionObject.ListDirectory(remotePath, remoteMask, caseSensitive, includeFiles, includeDirectories);
                }
                catch (FBSFTPOperationException e)
                {
                    SendMessage(e.Message);
                    return false;
                }

                var builder = new StringBuilder();
                // The parent-directory filter tests the short name even when long names are
                // output.
                foreach (var fileInfo in files)
                {
                    if (suppressParentDirs)
                    {
                        if (fileInfo.Name == "." || fileInfo.Name == "..")
                            continue;
                    }


                    // If long filenames are wanted, we used the long name
                    var name = (longFilenames) ? fileInfo.LongName : fileInfo.Name;
                    // AppendLine adds the environment newline, so the stored text ends with a line
                    // break after the last entry.
                    builder.AppendLine(name);
                    SendMessage(name, MessageType.Verbose);
                }

                // Set even when nothing matched, in which case the variable receives an empty
                // string.
                if (!String.IsNullOrEmpty(varname))
                {
                    Context.SetVariable(varname, builder.ToString());
                }
            }
            finally
            {
                EndMessageGroup();
            }

            return true;
        }

        /// <summary>
        /// Only the mask is checked; RemotePath may be blank.
        /// </summary>
        public override void Validate()
        {
            if (String.IsNullOrEmpty(GetString("RemoteMask")))
            {
                SendValidationError("RemoteMask", "The remote mask has not been provided.");
            }

        }
    }
}
