/*
 * Reports the model file open in a running Robot Structural Analysis session as the tracked
 * document. CheckForProcess matches the RSAPP process by name, and GetActiveDocument attaches over
 * COM by ProgID, reads the active document's file path and wraps it as a file document. Both COM
 * references are released in a finally block on every exit path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using System.Linq;
using Oblatix.ManicTime.Shared.DocumentTracking;

namespace Plugins.AutoCAD {
   [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Enabled)]
   public class RobotStructuralAnalysisRetriever : DocumentRetreiverBase {

      private const uint RpcServerCallRetryLater = 0x8001010A;
      private readonly Dictionary<string, DocumentInfo> documentCache = new Dictionary<string, DocumentInfo>();

      protected override bool CheckForProcess(ApplicationInfo application) {
         // Case-insensitive, so "rsapp.exe"-style casing differences still match.
         return string.Equals(application.ProcessName, "RSAPP", StringComparison.OrdinalIgnoreCase);
      }

      protected override DocumentInfo GetActiveDocument() {
         dynamic robotApplication = null;
         dynamic activeDocument = null;
         try {
            // If the ProgID is not registered, GetTypeFromProgID returns null and CreateInstance
            // throws.
            robotApplication = Activator.CreateInstance(Type.GetTypeFromProgID("ROBOT.ApplicationRSA")); 
            
            // A hidden application is treated the same as no connection; the exception leaves
            // after the finally block runs.
            if (robotApplication == null || robotApplication.Visible == 0)
               throw new ApplicationException("Cannot connect to RobotStructuralAnalysis");
            if (robotApplication != null)
            {
                activeDocument = robotApplication.ActiveDocument;
            }
            else
            {
                activeDocument = null;
            }
            string filePath;
            
            if (activeDocument != null)
            {
                // Request the file path from the active document
                filePath = activeDocument.FilePath;
            }
            else
            {
                filePath = null;
            }
            
            // An empty path, such as an unsaved model, yields null.
            if (string.IsNullOrEmpty(filePath))
               return null;



            // For "C:\Models\Frame.rtd" the group is "Frame.rtd" and the name is the full path.
            return new DocumentInfo {
               DocumentGroupName =  Path.GetFileName(filePath),
               DocumentName = filePath,
               DocumentType = DocumentTypes.File
            };
         } finally {
            // The document is released before the application that produced it.
            if (activeDocument != null) {
               Marshal.ReleaseComObject(activeDocument);
            }
            if (robotApplication != null) {
               Marshal.ReleaseComObject(robotApplication);
            }
         }
      }
   }
}
