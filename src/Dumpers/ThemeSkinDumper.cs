/*
 * Packs a named branding theme into a temporary file with the branding_theme API CLI command. The
 * file is then attached as skin content of the owner under the "branding" prefix. The temporary
 * file is deleted whether packing succeeds or fails. Errors are reported through DumpEnv.onError
 * instead of being thrown.
 */
using System;
using System.Collections.Generic;
using psadumpschema;
using psa9dumpagent;
using psadumpagent.Dumpers;
using psadumpagent;
using Types = psadumpschema.Types;

namespace psa111dumpagent.Dumpers
{
    internal sealed class ThemeSkinDumper : psa9dumpagent.Dumpers.Dumper
    {
        public ThemeSkinDumper(Psa9DumpAgent dumpAgent) : base(dumpAgent)
        {
        }

        public void dumpThemeSkin(string skinName, IContentOwner contentOwner)
        {
            // A blank skin name means there is no theme, so nothing is packed.
            if (string.IsNullOrWhiteSpace(skinName))
            {
                return;
            }

            try
            {
                Dictionary<string, string> parameters = new Dictionary<string, string>();
                // --pack is a flag without a value, hence null.
                parameters.Add("--pack", null);
                parameters.Add("-name", skinName);
                string themePath = CommonEnv.GetTempFileName();
                parameters.Add("-destination", themePath);

                try
                {
                    this.DumpEnv.execApiCli("branding_theme", parameters);

                    ContentBuilder contentBuilder = this.DumpAgent.CreateContentBuilder();
                    contentBuilder.AddFileToContent(contentOwner, Types.CidType.skin, themePath, contentOwner, "branding");
                }
                catch (ApiCliExecutionException e)
                {
                    // Handle cases when resource files are already removed
                    if (e.ExecutionResult.ExitCode != 13)
                    {
                        // Any other exit code reaches the outer catch and is reported as a dump
                        // error.
                        throw;
                    }
                }
                finally
                {
                    psabackupcommon.FileUtils.DeleteFile(themePath);
                }
            }
            catch (Exception ex)
            {
                DumpEnv.onError("Unable to dump theme skin", ex);
            }
        }
    }
}
