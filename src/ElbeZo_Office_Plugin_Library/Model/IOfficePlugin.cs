/*
 * Declares what the library needs from the add-in that hosts it: flags for silent saving and
 * skipping control events, the UI dispatcher, access to the edit, tree and extended panels, task
 * panes and ribbon, document and workbook activation and closing, field updates, the current
 * culture, and switching data activity and QA checking. The interface fixes only the signatures,
 * and each implementing add-in supplies the behaviour.
 */
using System.Globalization;
using System.Windows.Threading;
using Microsoft.Office.Tools;
using ElbeZo_Office_Plugin_Library.UI.EditPanel.ViewModel;
using ElbeZo_Office_Plugin_Library.UI.Ribbon;
using ElbeZo_Office_Plugin_Library.UI.ViewModel;

namespace ElbeZo_Office_Plugin_Library.Model
{
    /// <summary>The add-in as the library sees it.</summary>
    public interface IOfficePlugin
    {
        bool SilentSave { get; set; }
        bool SkipControlEvents { get; set; }
        Dispatcher Dispatcher { get; set; }

        EditPanelVM GetWorkbookEditPanelVM();
        object GetExtendedEditPanelVM(string jobId, EditorModel editorModel);
        float GetDisplayScaleFactor(dynamic window);
        CustomTaskPaneCollection GetCustomTaskPanes();
        object GetCurrentWorkingArea();
        MainRibbonShared GetMainRibbonShared();
        void SetStatusBar(string status);
        bool ActiveOpenedDocument(int currentJob);
        void ActiveWorkbook();
        void LoadAndRenderFile(string filename);
        void CloseActiveWorkbook();
        void ClearOrphanedPanes();
        void ClearTreeSelection(string jobId);
        void RemoveObject(string key);
        bool AnyVpDocumentsOpened();
        void SetShowOrHide(bool showPanels);
        void UpdateFieldValue(bool updateCurrentFieldValue, string jobId);
        void DoUpdateField(FieldBase field);
        void BusStop();
        EditPanelVM GetActualDocumentDataEditPanelVM();
        TreePanelViewModel GetActualDocumentDataTreePanelViewModel();
        void ClearEditPanel();
        CultureInfo GetCurrentCulture();
        /// <summary>
        /// The data connection and the real-time (SignalR) connection are reported as separate
        /// flags, so either can be shown offline while the other stays up.
        /// </summary>
        void SetDataActivityToOffline(bool connected, bool signalR);
        void CheckQA(bool reload);
        void SwitchToLegacyQA();
    }
}
