using System;
using System.Collections.Generic;
using System.Windows;
using Seldanix.GISquirrel.Properties;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;

namespace Seldanix.GISquirrel
{
    public partial class GISquirrelExtension
    {
        /// <summary>
        /// Saves the edit session's changes to the databases (when asked to) and ends the session.
        /// If the save fails or the user cancels, the session stays open and Editor stays set.
        /// </summary>
        /// <param name="save">Whether to save; with showMsg the user is asked instead</param>
        /// <param name="map">The map holding the edit layers</param>
        /// <param name="errors">Receives the save errors when showMsg is false</param>
        /// <param name="showMsg">true to ask the user and show messages, false on the API path</param>
        internal static void StopEditingLayers(bool save, IMap map, ref List<string> errors, bool showMsg = true)
        {
            if (Editor == null || EditDetailsInstance.EditLayers.Count == 0)
                return;

            StopEdit = true;
            PromptSave = showMsg;
            SaveEdits = save;
            if (PromptSave)
            {
                MessageBoxResult answer = MessageBox.Show("Do you want to save your edits?", Resources.ApplicationName,
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
                StopEdit = answer != MessageBoxResult.Cancel;
                SaveEdits = answer == MessageBoxResult.Yes;
            }

            // The save runs while the editor is still editing, since it reads the session's changes.
            if (StopEdit && SaveEdits)
            {
                string error;
                EditsSaved = true;
                try
                {
                    if (DbFactory.CreateDb(EditDetailsInstance.OriginalDbFeatureClasses[0].ConnectionFile).CanBulkUpdate)
                        error = EditingUtilities.SaveFeaturesBulk(EditDetailsInstance, showMsg);
                    else
                        error = EditingUtilities.SaveFeatures(ref EditDetailsInstance, showMsg);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }

                if (!string.IsNullOrEmpty(error))
                {
                    EditsSaved = false;
                    if (showMsg)
                        MessageBox.Show("The edits could not be saved." + Environment.NewLine + error.Replace("\t", ": "),
                            Resources.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Error);
                    else
                        errors.Add(error);
                }
                StopEdit = EditsSaved;
            }
            if (!StopEdit)
                return;

            Editor.StopEditing(false);
            ((ESRI.ArcGIS.Editor.IEditEvents_Event)Editor).OnSaveEdits -= EditingUtilities.OnSaveEdits;

            // Release this user's locks and show the original layers' features again.
            for (int i = 0; i < EditDetailsInstance.EditLayers.Count; i++)
            {
                if (EditDetailsInstance.EditLayerLockable[i])
                    EditingUtilities.UnlockUsersFeatures(EditDetailsInstance.OriginalDbFeatureClasses[i]);
                ((IFeatureLayerDefinition)EditDetailsInstance.OriginalLayers[i]).DefinitionExpression = string.Empty;
            }
            EditingUtilities.RemoveTempLayers(map, (IWorkspace)EditDetailsInstance.EditWorkspace);

            if (EditingUtilities.CustomFilter != null)
            {
                EditingUtilities.CustomFilter.Unlock();
                GC.SuppressFinalize(EditingUtilities.CustomFilter);
                EditingUtilities.CustomFilter = null;
            }
            ArcMapApplication.UnlockCustomization(string.Empty);

            EditingUtilities.EditChanges = null;
            EditDetailsInstance.Clear();
            Editor = null;
            StopEdit = false;
            ((IActiveView)map).Refresh();
        }
    }
}
