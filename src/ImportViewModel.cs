/*
 * Imports the features of an ArcGIS layer into a database spatial table and reports progress to a
 * bound import window. ImportLayer opens a connection from the feature class's connection file and
 * creates the table and its metadata record in one transaction. It then creates attribute domains
 * in a second transaction, copies the selected or all features one by one, and builds a spatial
 * index. Progress goes to the ArcGIS status bar or to the bound properties, and errors go to
 * ErrorList. The Stop and Close commands use the shared _importing and _stopped flags, so Stop
 * only works while the loop runs and Close only works when it is not running.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;
using ESRI.ArcGIS.Framework;
using ESRI.ArcGIS.Carto;
using ESRI.ArcGIS.Geodatabase;
using System.Windows;
using System.Data;
using ESRI.ArcGIS.Geometry;
using System.Windows.Forms;
using ESRI.ArcGIS.esriSystem;

namespace Seldanix.GISquirrel
{
    [ComVisible(false)]
    public class ImportViewModel : ViewModelBase
    {
        /// <summary>
        /// Set only by the constructor; ImportLayer works from its own parameters instead.
        /// </summary>
        private IApplication _app;
        private DbFeatureClass _dbFeatureClass;
        private IGeoFeatureLayer _geoFeatureLayer;
        private bool _addLayerToMap;

        private RelayCommand _closeCommand;
        private RelayCommand _stopCommand;

        /// <summary>
        /// Read by the insert loop between features and set by the Stop command or by refusing to
        /// go on after a domain failure.
        /// </summary>
        private bool _stopped = false;
        /// <summary>
        /// Set once the evaluation record limit is hit and never cleared within this class.
        /// </summary>
        private bool _evaluationLimitReached = false;

        private string _progressLabel;
        private string _progressText;
        private int _percentageComplete;
        private bool _importing;

        /// <summary>
        /// True after a full import, or after a batch import that stopped at the evaluation limit;
        /// left unchanged when the user stops the import.
        /// </summary>
        internal bool ImportComplete;

        // Allow caller application to add errors to their message handling for import
        internal List<String> ErrorList;

        // Events
        internal delegate void CloseImportWindowEventEventHandler();
        /// <summary>
        /// Raised by the Close command so the hosting window can close itself.
        /// </summary>
        internal event CloseImportWindowEventEventHandler CloseImportWindowEvent;

        public ImportViewModel(IApplication application, DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool addLayerToMap)
        {
            _app = application;
            _dbFeatureClass = dbFClass;
            _geoFeatureLayer = geoFeatureLayer;
            _addLayerToMap = addLayerToMap;
            // Created here so a caller can read errors after ImportLayer returns, even when
            // nothing failed.
            ErrorList = new List<string>();
        }

        public override string WindowTitle
        {
            get
            {
                return "Import";
            }
        }
        
        internal void ImportLayer(IApplication application, DbFeatureClass dbFClass, IGeoFeatureLayer geoFeatureLayer, bool addLayerToMap, ImportMethodEnum importMethod,
            Boolean batchMode = false, bool showProgress = true)
        {
            DbBaseClass db = null;
            try
            {
                // no licensing for batch
                if (!batchMode)
                {
                    // Interactive imports show the evaluation dialog and force showProgress off,
                    // so they report through PercentageComplete and ProgressLabel. Batch mode
                    // keeps the caller's showProgress and may use the status bar progressor.
                    Licence.Instance.DisplayEvaluationDialog();
                    showProgress = false;
                }
                _importing = true;
                _stopped = false;
                ProgressText = string.Format("Importing {0}...", geoFeatureLayer.Name);

                db = DbFactory.CreateDb(dbFClass.ConnectionFile);

                // Nothing is imported unless this check passes; the outer finally still runs,
                // hiding the progress bar and resetting _importing.
                if (GISquirrelUtilities.CheckMetadataTable(db, false)) // Catalog only
                {
                    db.OpenConnection();

                    if (dbFClass.CheckFeatureClass(true))
                    {
                        // Create a new table
                        db.BeginTransaction(IsolationLevel.ReadCommitted, false);
 
                        try
                        {
                            // Table creation and metadata registration share one transaction. On
                            // failure it is rolled back, the connection is closed and the
                            // exception is rethrown to the outer catch, which records it in
                            // ErrorList.
                            db.CreateNewSpatialTable(dbFClass, geoFeatureLayer, false, batchMode == false);
                            
                            // Set before the metadata is written below, so the inserted or updated
                            // record carries the table source type.
                            dbFClass.DataSourceType = DbFeatureClass.DataSourceTypeEnum.Table;

                            // See if FC exists (might have already had table but no metadata)
                            if (db.CountFeatureClass(dbFClass) > 0)
                            {
                                db.UpdateFeatureClass(dbFClass, dbFClass.UnqualifiedName);
                            }
                            else
                            {
                                db.InsertFeatureClass(dbFClass);
                            }
                            db.CommitTransaction();
                        }
                        catch (Exception ex)
                        {
                            ErrorList.Add(ex.Message);
                            ImportComplete = false;
                            db.RollbackTransaction();
                            db.CloseConnection();
                            throw;
                        }


                        // Add any attribute domains
                        db.BeginTransaction(IsolationLevel.ReadCommitted, false);
                        try
                        {
                            // A false result is not an exception, so it is handled here: the
                            // message is logged and, in manual mode, the user chooses whether to
                            // go on. Batch mode always goes on.
                            if (!db.CreateDomains(dbFClass, geoFeatureLayer, batchMode == false))
                            {
                                // If domains fail to create, if in manual mode we can ask whether to proceed.
                                bool proceed = true;
                                string message = string.Format("Failed to create attribute domains for layer {0}.", geoFeatureLayer.Name);
                                ErrorList.Add(message);

                                if (!batchMode)
                                {
                                    // The default button is No, so pressing Enter drops the new
                                    // table; any result other than No counts as going on.
                                    proceed = System.Windows.MessageBox.Show(message + "\n\nProceed with import anyway?",
                                        "Error Creating Attribute Domains",
                                        MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.No;
                                }

                                // On refusal the domains transaction is rolled back, the newly
                                // created table is dropped and the method returns. The outer
                                // finally still clears _importing and hides the progress bar.
                                if (!proceed) // if delete table
                                {
                                    db.RollbackTransaction();
                                    db.DeleteTable(dbFClass.DataSourceSchema, dbFClass.DataSource, true);
                                    _stopped = true;
                                    ImportComplete = false;
                                    db.CloseConnection();
                                    return;
                                }
                            }
                            db.CommitTransaction();
                        }
                        catch (Exception)
                        {
                            // Unlike the first transaction's catch, this one does not add to
                            // ErrorList; the outer catch records the rethrown message.
                            ImportComplete = false;
                            db.RollbackTransaction();
                            db.CloseConnection();
                            throw;
                        }                  
                        if (geoFeatureLayer.FeatureClass.HasOID)
                        {
                            // Called with true before the insert loop and with false after it,
                            // only when the source layer has an OID.
                            db.AutoIncrementPk(dbFClass, true);
                        }

                        IFeatureCursor cursor = null;
                        try
                        {
                            // Create feature cursor from selected features or all features
                            cursor = GetImportLayerFeatureCursor(geoFeatureLayer, importMethod);

                            // The count comes from a separate query from the cursor, so it feeds
                            // only the progress display and never limits the loop.
                            long featureCount = GetImportLayerFeatureCount(geoFeatureLayer, importMethod);

                            // Use progress bar
                            IStepProgressor progressBar = application.StatusBar.ProgressBar;
                            if (showProgress)
                            {
                                progressBar.MinRange = 0;
                                // IStepProgressor ranges are int, so large counts are clamped; for
                                // example, 3,000,000,000 features give a MaxRange of
                                // 2,147,483,647, and the bar just stays full near the end.
                                if(featureCount > Int32.MaxValue)
                                {
                                    // cope with numbers bigger than C# 32 bit int
                                    progressBar.MaxRange = Int32.MaxValue;
                                }
                                else
                                {
                                    progressBar.MaxRange = System.Convert.ToInt32(featureCount);
                                }
                                progressBar.StepValue = 1;
                                progressBar.Message = ProgressText;
                                progressBar.Show();
                            }

                            // Feature class for PG might not conform to ArcSquirrel-standard shape length and shape area columns, so find the column names if not ArcSquirrel
                            // (use a local string as _dbFeatureClass.LengthField and AreaField will be set)
                            string lengthFieldName = Seldanix.GISquirrel.Properties.Resources.ShapeLengthColumn; 
                            string areaFieldName = Seldanix.GISquirrel.Properties.Resources.ShapeAreaColumn;
                            // Layers that are not GISquirrel layers use their own length and area
                            // field names where the source has them; a missing field keeps the
                            // resource default.
                            if (!GISquirrelUtilities.IsGISquirrelLayer(geoFeatureLayer))
                            {
                                if (geoFeatureLayer.FeatureClass.LengthField != null)
                                {
                                    lengthFieldName = geoFeatureLayer.FeatureClass.LengthField.Name;
                                }
                                if (geoFeatureLayer.FeatureClass.AreaField != null)
                                {
                                    areaFieldName = geoFeatureLayer.FeatureClass.AreaField.Name;
                                }
                            }

                            // Counts attempted features, including ones that failed, for both the
                            // progress display and the evaluation limit.
                            int counter = 0;

                            IFeature gisFeature = cursor.NextFeature();
                            while (gisFeature != null && !_stopped && !_evaluationLimitReached)
                            {
                                try
                                {
                                    counter++;
                                    db.InsertFeature(dbFClass, null, gisFeature, geoFeatureLayer.FeatureClass.HasOID, null, lengthFieldName, areaFieldName, false, false);
                                    
                                    // Show progress
                                    if (!showProgress)
                                    {
                                        // With 25 of 200 done, 25/200*100 gives 12.5, and
                                        // Convert.ToInt32 rounds half to even, giving 12.
                                        PercentageComplete = System.Convert.ToInt32((System.Convert.ToSingle(counter) / System.Convert.ToSingle(featureCount)) * 100);
                                        ProgressLabel = string.Format("Importing... {0} of {1}", counter, featureCount);
                                        // Pumping messages here lets the window process the Stop
                                        // button, whose handler sets _stopped before the next loop
                                        // check.
                                        System.Windows.Forms.Application.DoEvents();
                                    }
                                    else
                                    {
                                        progressBar.Step();
                                    }
                                    // Evaluation limit
                                    if (Licence.Instance.Seats == 0 && counter == Licence.Instance.EvaluationLimitRecords)
                                    {
                                        _evaluationLimitReached = true;
                                    }
                                }
                                catch (Exception fex)
                                {
                                    // Report feature error but continue
                                    string msg = ShapeConversions.MakeValidMessage(dbFClass.ConnectionFile.DatabaseType, fex.Message);
                                    // When MakeValidMessage returns the text unchanged, it gets a
                                    // plain "Error" prefix instead.
                                    if(msg == fex.Message)
                                    {
                                        msg = "Error " + fex.Message;
                                    }
                                    // The feature is identified by its OID, or by its first field
                                    // value when it has none; the line is added to the running
                                    // progress text.
                                    ProgressText = string.Format("{0}\nError importing feature {1}\n{2}\n", ProgressText, gisFeature.HasOID ? (object)gisFeature.OID : gisFeature.get_Value(0), msg);
                                    
                                    // Also log errors for batch
                                    if(batchMode)
                                    {
                                        // The whole accumulated progress text is added, not just
                                        // this feature's message, so later entries repeat earlier
                                        // errors.
                                        ErrorList.Add(ProgressText);
                                    }
                                }
                                finally
                                {
                                    // The cursor is advanced in finally, so one failed feature
                                    // does not end the loop.
                                    gisFeature = cursor.NextFeature();
                                }
                            }

                            if (geoFeatureLayer.FeatureClass.HasOID)
                            {
                                db.AutoIncrementPk(dbFClass, false);
                            }

                            // Spatially index the table
                            if (!showProgress)
                            {
                                // DoEvents lets the bound text refresh before the index build.
                                ProgressText = string.Format("{0}\n\nCreating spatial index...", ProgressText);
                                System.Windows.Forms.Application.DoEvents();
                            }
                            else
                            {
                                progressBar.Message = string.Format("Creating spatial index for {0}...", dbFClass.Name);
                            }

                            IEnvelope extent = new EnvelopeClass();
                            // The index is built whether the loop finished, was stopped or hit the
                            // evaluation limit.
                            db.CreateSpatialIndex(dbFClass, ref extent, false);

                            if (_stopped)
                            {
                                ProgressText = string.Format("{0}\n\nImport stopped.", ProgressText);
                            }
                            else if (_evaluationLimitReached)
                            {
                                // An interactive import stopped by the limit leaves ImportComplete
                                // unchanged; only batch mode marks it complete and logs the text.
                                ProgressText = string.Format("{0}\n\nImport stopped after {1} records.", ProgressText, Licence.Instance.EvaluationLimitRecords);
                                if (batchMode)
                                {
                                    ErrorList.Add(ProgressText);
                                    ImportComplete = true;
                                }
                            }
                            else
                            {
                                ProgressText = string.Format("{0}\n\nImport completed.", ProgressText);
                                ImportComplete = true;
                            }
                        }
                        finally
                        {
                            if (cursor != null)
                            {
                                // Releases the COM cursor on both success and failure, so the
                                // source data is not kept locked by a pending runtime wrapper.
                                System.Runtime.InteropServices.Marshal.FinalReleaseComObject(cursor);
                                cursor = null;
                            }
                        }

                        // Add to map
                        if (addLayerToMap)
                        {
                            // Runs after a stopped or limited import too, so the partial table is
                            // still added to the map.
                            GISquirrelUtilities.AddPlugInLayerToMap(application, dbFClass, geoFeatureLayer, true);
                        }

                        // Evaluation notice
                        if (Licence.Instance.Seats == 0)
                        {
                            ProgressText = string.Format("{0}\n\nEVALUATION ONLY. Purchase at www.vendor.example", ProgressText);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure that escapes the steps above ends here, so ImportLayer does not
                // throw to its caller. The error goes to ErrorList and the progress text.
                if (ErrorList != null)
                {
                    // The outer catch handles all rethrown failures, including both transaction
                    // catches, and adds the layer and feature class names for context.
                    ErrorList.Add(String.Format("Import of layer {0} to feature class {1} completed with the following error:\n{2}", geoFeatureLayer.Name, dbFClass.Name, ex.Message));
                }
                ProgressText = string.Format("{0}\n\nImport completed with the following error:\n{1}", ProgressText, ex.Message);
            }
            finally
            {
                // Runs on every path, including the early return, so Close becomes available again
                // and Stop is disabled. The connection is closed here too, also when the metadata
                // table or feature class check fails, and closing it ends the identity insert that
                // a failed import left switched on.
                if (db != null)
                    db.CloseConnection();
                _importing = false;
                // Hide progress bar
                application.StatusBar.ProgressBar.Hide();
            }
        }

        /// <summary>
        /// Returns a cursor over either the layer's current selection or every feature of its
        /// class.
        /// </summary>
        private IFeatureCursor GetImportLayerFeatureCursor(IGeoFeatureLayer geoFeatureLayer, ImportMethodEnum importMethod)
        {
            if (importMethod == ImportMethodEnum.SelectedFeatures)
            {
                // get set of selected features
                ICursor cursor = null;
                IFeatureSelection featureSelection = (IFeatureSelection)geoFeatureLayer;
                ISelectionSet selectionSet = featureSelection.SelectionSet;
                // A null filter returns every selected row, and recycling off gives each
                // NextFeature its own object. The ICursor is cast because selection set rows here
                // are features.
                selectionSet.Search(null, false, out cursor);
                return (IFeatureCursor)cursor;
            }
            else // all features
            {
                // A null query filter returns every feature; recycling is off, as for the
                // selection.
                return geoFeatureLayer.FeatureClass.Search(null, false);
            }
        }

        /// <summary>
        /// Mirrors GetImportLayerFeatureCursor, so the count matches the same set of features at
        /// the time of the call.
        /// </summary>
        private long GetImportLayerFeatureCount(IGeoFeatureLayer geoFeatureLayer, ImportMethodEnum importMethod)
        {
            long count = 0;
            if (importMethod == ImportMethodEnum.SelectedFeatures)
            {
                // get set of selected features
                return ((IFeatureSelection)geoFeatureLayer).SelectionSet.Count;
            }
            else // all features
            {
                count = geoFeatureLayer.FeatureClass.FeatureCount(null);
            }
            return count;
        }

        // Close form command
        public ICommand CloseCommand
        {
            get
            {
                // Created once on first use; it can run only while no import is in progress.
                return _closeCommand
                    ?? (_closeCommand = new RelayCommand(param => this.CloseCommandClick(param), param => this.CanClose));
            }
        }

        /// <summary>
        /// Does nothing if no handler is attached to CloseImportWindowEvent.
        /// </summary>
        private void CloseCommandClick(object param)
        {
            // Close form
            if (CloseImportWindowEvent != null)
            {
                CloseImportWindowEvent();
            }
        }

        private bool CanClose
        {
            get
            {
                return !_importing;
            }
        }

        public ICommand StopCommand
        {
            get
            {
                return _stopCommand
                    ?? (_stopCommand = new RelayCommand(param => this.StopCommandClick(param), param => this.CanStop));
            }
        }

        private void StopCommandClick(object param)
        {
            // Only stops the loop after the current feature. Rows already inserted stay, and the
            // spatial index is still built.
            _stopped = true;
        }

        /// <summary>
        /// Tied to _importing, so Stop is available only between the start of ImportLayer and its
        /// finally block.
        /// </summary>
        private bool CanStop
        {
            get
            {
                return _importing;
            }
        }


        public string ProgressLabel
        {
            get
            {
                return _progressLabel;
            }
            set
            {
                _progressLabel = value;
                // Raises change notification so the bound label updates during the loop, with
                // DoEvents pumping the redraw.
                this.OnPropertyChanged("ProgressLabel");
            }
        }

        public string ProgressText
        {
            get
            {
                return _progressText;
            }
            set
            {
                _progressText = value;
                // ProgressText builds up over the whole import, with each error and status line
                // added to it, and each change is pushed to the view.
                this.OnPropertyChanged("ProgressText");
            }
        }


        public int PercentageComplete
        {
            get
            {
                return _percentageComplete;
            }
            set
            {
                _percentageComplete = value;
                // Holds a whole-number percentage that the loop works out from counter and
                // featureCount.
                this.OnPropertyChanged("PercentageComplete");
            }
        }
    }
}
