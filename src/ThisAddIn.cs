namespace TalvaVex
{
	using ExcelApp = Microsoft.Office.Interop.Excel.Application;
	using System;
	using System.Collections.Concurrent;
	using System.Collections.Generic;
	using System.Data;
	using System.Data.Common;
	using System.Data.SqlServerCe;
	using System.Linq;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Threading;
	using System.Web.Services.Protocols;
	using System.Windows;
	using System.Windows.Controls;

	using Microsoft.Office.Tools.Ribbon;
	using TalvaVex.Common;
	using ElbeZo_Office_Plugin_Library.Common;
	using ElbeZo_Office_Plugin_Library.Model;
	using ElbeZo_Office_Plugin_Library.Properties;
	using ElbeZo_Office_Plugin_Library.RemoteSync;
	using ElbeZo_Office_Plugin_Library.UI.Model;
	using ElbeZo_Office_Plugin_Library.UI.TreePanel;
	using ElbeZo_Office_Plugin_Library.UI.ViewModel;

	[Microsoft.VisualStudio.Tools.Applications.Runtime.StartupObject(0)]
	[System.Security.Permissions.PermissionSet(System.Security.Permissions.SecurityAction.Demand, Name = "FullTrust")]
	public sealed partial class ThisAddIn : Microsoft.Office.Tools.AddInBase, IOfficePlugin
	{
		private int processedFieldUpdates;
		private int ControlsUpdatingCount;
		private ExcelClient _client;
		private int selectionChange;
		private int sheetFired;
		private static bool? hasFieldTableLabels;
		private Dictionary<string, string> langInfos;
		private int chunksAndChartsUpdateSequence;
		internal Microsoft.Office.Tools.SmartTagCollection VstoSmartTags;
		[System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Tools.Office.ProgrammingModel.dll", "14.0.0.0")]
		internal Microsoft.Office.Interop.Excel.Application Application;
		public bool skipQA;

		private Microsoft.Office.Core.CommandBar GetCellContextMenu()
		{
			return Application.CommandBars["Cell"];
		}

		private void ResetCellMenu()
		{
			Microsoft.Office.Core.CommandBar cm = GetCellContextMenu();
			cm.Reset();
		}

		private Microsoft.Office.Core.CommandBarButton AddMenuItem(int idx, string caption, Microsoft.Office.Core.MsoButtonStyle style)
		{
			var ctrlType = Microsoft.Office.Core.MsoControlType.msoControlButton;

			var menuItem = (Microsoft.Office.Core.CommandBarButton)GetCellContextMenu().Controls.Add(ctrlType, missing, missing, idx, true);
			menuItem.Style = style;
			menuItem.Caption = caption;
			return menuItem;
		}

		private void RemoveInsertDelete()
		{
			Microsoft.Office.Core.CommandBar cm = GetCellContextMenu();
			for (int i = cm.Controls.Count; i > 0; i--)
			{
				Microsoft.Office.Core.CommandBarControl c = cm.Controls[i];
				if (c.Caption == "&Delete..." || c.Caption == "&Insert...")
				{
					c.Delete(Type.Missing);
				}
			}
		}

		private void AddMenuSeparator(int idx)
		{
			Microsoft.Office.Core.CommandBar cm = GetCellContextMenu();
			cm.Controls[idx].BeginGroup = true;
		}

		public void CreateNewNode(string newid, List<FieldBase> fields, WorkbookData wbData, List<string> cellsfields)
		{
			try
			{
				if (newid != null)
				{
					TreePanelViewModel treePanel = wbData.TreePanelViewModel;
					TreeNodeViewModel nodeVM = treePanel.FindNodeByNameID(treePanel.RootNode, newid, true);
					if (nodeVM == null)
					{
						// its not a valid node
						return;
					}

					// create tab
					TreeNode<VPObject> childTab = TreeBuilder.ConvertToTreeNodes(
						FieldFactory.CreateTab(
							new TabOptions
							{
								DisplayName = "",
								DisplayPosition = nodeVM.Parent.Children.Count,
								ID = FieldFactory.GetFreeID(wbData.JobId),
								ParentTabID = nodeVM.Parent.Node.Value.ID
							},
							wbData.JobId)
					);


					// create node
					TreeNodeViewModel childNode = new TreeNodeViewModel(childTab, nodeVM.Parent, nodeVM.ContainingTreePanelVM);

					// create fields
					List<TreeNode<VPObject>> newNodes = new List<TreeNode<VPObject>>();
					foreach (FieldBase f in fields)
					{
						Tab tab = FieldFactory.CreateTab(
							new TabOptions
							{
								DisplayName = "",
								DisplayPosition = childTab.Children.Count,
								ID = f.KeyId,
								ParentTabID = childTab.Value.ID
							},
							wbData.JobId);
						tab.SubKeyID = f.SubKeyID;

						TreeNode<VPObject> child = TreeBuilder.ConvertToTreeNodes(tab);
						List<TreeNodeViewModel> lstChildren = childNode.Children.ToList();
						// add index, tabid and value
						TreeNodeViewModel fieldNode = new TreeNodeViewModel(child, childNode, nodeVM.ContainingTreePanelVM);
						fieldNode.Node.Value = f;
						childNode.Children = lstChildren;
						fieldNode.NodeUsed = cellsfields.Contains(f.FieldName);
						childNode.Node.Children.Add(fieldNode.Node);

						childNode.Node.Value.KeyID = f.KeyId;
						childNode.Node.Value.SubKeyID = f.SubKeyID;
						newNodes.Add(child);
						lstChildren.Add(fieldNode);
					}

					List<TreeNodeViewModel> firstLevels = nodeVM.Parent.Children.ToList();
					firstLevels.Add(childNode);

					nodeVM.Parent.Children = firstLevels;
					TreeNodeViewModel viewNode = treePanel.FindNodeByNameID(treePanel.RootNode, nodeVM.Parent.Node.Value.ID, false);
					if (viewNode != null)
					{
						foreach (var node in newNodes)
						{
							viewNode.Node.Children.Add(node);
						}
					}
				}
			}
			catch (Exception ex)
			{
				ExceptionPublisher.PublishEx(ex, false);
			}
		}

		private FieldBase AddField(string JobID, DataRow row, string keyId, string value, string subobjectID, string secondaryID, string tabId = "")
		{
			Dictionary<string, string> dic = row.Table.Columns.Cast<DataColumn>().ToDictionary(c => c.ColumnName, c => row[c]).ToDictionary(k => k.Key, k => k.Value.ToString());
			string dataType = dic["DataType"];
			if (dataType == "Date" && value != "")
			{
				value = Convert.ToDateTime(value).ToString("dd MMM yyyy");
			}

			dic["ID"] = dic["FieldID"] + keyId;
			dic["KeyID"] = subobjectID;
			dic["SubKeyID"] = secondaryID;
			dic["Value"] = value;
			dic["TabID"] = tabId;
			dic["VPObjectType"] = "Field";
			dic["JobID"] = JobID;

			return (FieldBase)FieldFactory.GetVPObject(dic, JobID);
		}

		public static string InstantUpdate(DataSet existData)
		{
			using (var ws = MobileWebServiceFactory.NewService())
			{
				ws.Timeout = 10000;
				return ws.SendMobileData(existData);
			}
		}

		public static DataSet AddRecord(DataSet existData)
		{
			using (var ws = MobileWebServiceFactory.NewService())
			{
				ws.Timeout = 10000;
				return ws.SaveMobileRecord(existData);
			}
		}

		private static string SqlLiteral(object value)
		{
			string text = Convert.ToString(value);
			return text == null ? null : text.Replace("'", "''");
		}

		private static string SqlIdentifier(string name)
		{
			return "[" + name.Replace("]", "]]") + "]";
		}

		private void DeleteSubObject(WorkbookData.SubObject so)
		{
			string tblName = so.TblName;
			string idFld = "";
			string sql;
			string sqlDelete;
			if (tblName.StartsWith("so_"))
			{
				idFld = tblName.Substring(3) + "ID";
				sql = "select TOP(1) * from " + SqlIdentifier(tblName) + " where " + SqlIdentifier(idFld) + "='" + SqlLiteral(so.id) + "'";
				sqlDelete = "delete from " + SqlIdentifier(tblName) + " where " + SqlIdentifier(idFld) + "='" + SqlLiteral(so.id) + "'";
			}
			else
			{
				switch (so.TblName)
				{
					case "SubjectLeases":
					case "LeasesEvidence":
						tblName = "LeaseCapture";
						sql = "select TOP(1) * from LeaseCapture where LeaseCaptureID='" + SqlLiteral(so.id) + "'";
						sqlDelete = "delete from LeaseCapture where LeaseCaptureID='" + SqlLiteral(so.id) + "'";
						break;

					case "SalesEvidence":
						tblName = "SalesCapture";
						sql = "select TOP(1) * from TblSalesCapture where SalesCaptureID='" + SqlLiteral(so.id) + "'";
						sqlDelete = "delete from TblSalesCapture where SalesCaptureID='" + SqlLiteral(so.id) + "'";
						break;

					default:
						return;
				}
			}

			DataSet local = SqlCeHelper._ExecDataSet(sql);
			if (local.Tables.Count == 0 || local.Tables[0].Rows.Count == 0)
			{
				return;
			}

			local.Tables[0].TableName = tblName;

			local.Tables[0].Rows[0]["_Record_Action"] = "D"; //Deleted     

			local.Tables.Add(DataSetHelper.GetUserLogDataSet().Tables[0].Copy());

			var rsp = InstantUpdate(local);
			SqlCeHelper._ExecNonQuery(sqlDelete);

			ExceptionPublisher.PublishMessage("Deleted:\n" + local.GetXml() + "\n\nServer response: " + rsp);
		}

		private void RemoveSORows(WorkbookData.SubObject so, WorkbookData wbData)
		{
			Microsoft.Office.Interop.Excel.Workbook wb = Application.ActiveWorkbook;

			List<string> rows = new List<string>();
			int startIdx = 0;
			// delete the rows of all name ranges
			for (int i = 0; i < so.ranges.Count(); i++)
			{
				string rangeName = null;
				try
				{
					rangeName = (string)so.ranges[i].Name.NameLocal;
					rows.Add(rangeName.Split('.')[2]);

					if (startIdx == 0)
						startIdx = rangeName.Split('.')[1].ToInt();

					wbData.WorksheetTracker.Update(so.ranges[i].Worksheet);
					so.ranges[i].EntireRow.Delete();
					var tabId = rangeName.Split('.')[3];
					if (tabId != null)
					{
						wbData.TreePanelViewModel.RemoveNode(tabId, true);
					}
				}
				catch (Exception ex)
				{
					ex.PublishEx();
				}
			}

			// set address for all lower name ranges
			so.ranges = null;
			foreach (Microsoft.Office.Interop.Excel.Name nr in wb.Names)
			{
				string rangeName = nr.Name;
				if (rangeName.StartsWith("vpTable"))
				{
					string[] nameParts = rangeName.Split('.');
					if (nameParts[1].ToInt() > startIdx && nameParts[2].StartsWith(so.TblName))
					{
						nameParts[1] = (nameParts[1].ToInt() - 1).ToString();
						nr.Name = string.Join(".", nameParts);
					}
				}
			}
		}

		public static string GetSheetCodeName(Microsoft.Office.Interop.Excel.Worksheet sheet)
		{
			string codeName = sheet.CodeName;
			if (codeName.Length == 0)
			{
				foreach (Microsoft.Office.Interop.Excel.CustomProperty prop in sheet.CustomProperties)
				{
					if (prop.Name == "wID")
					{
						codeName = prop.Value;
						break;
					}
				}
			}

			return codeName;
		}

		/// <summary>
		/// Checks if the specified valuer and job are valid.
		/// </summary>
		private bool IsValidValuerNJob(int jobID, int reportTemplateID, int scenarioID, string valuerID, bool isToolBarRender, bool getJobs = false)
		{
			bool valuerFound = false;
			int valuerIndex = 0;
			if (Globals.Ribbons.MainRibbon.cboValuers.Items.Count > 0)
			{
				foreach (RibbonDropDownItem item in Globals.Ribbons.MainRibbon.cboValuers.Items)
				{
					if (item.Tag.ToString() == valuerID)
					{
						valuerFound = true;
						Globals.Ribbons.MainRibbon.cboValuers.SelectedItemIndex = valuerIndex;
						Globals.Ribbons.MainRibbon.shared.LoadJobs(valuerID, 0);
						break;
					}

					valuerIndex++;
				}
			}

			if (!valuerFound)
			{
				ExceptionPublisher.PublishMessage("No Valuer " + valuerID);
				return false;
			}

			bool jobFound = false;

			if (Globals.Ribbons.MainRibbon.cboJobs.Items.Count > 0)
			{
				int jobIndex = 0;
				foreach (RibbonDropDownItem item in Globals.Ribbons.MainRibbon.cboJobs.Items)
				{
					if (item.Tag.ToString() == jobID.ToString())
					{
						jobFound = true;
						Globals.Ribbons.MainRibbon.cboJobs.SelectedItemIndex = jobIndex;
						Globals.Ribbons.MainRibbon.cboTemplate.Enabled = true;

						using (DataSet valuations = SqlCeHelper._ExecDataSet("SELECT * FROM [Valuations] WITH (nolock) WHERE [JobID] = " + jobID))
						{
							if (valuations == null || valuations.Tables.Count == 0 || (valuations.Tables.Count == 1 && valuations.Tables[0].Rows.Count == 0) || (valuations.Tables.Count == 1 && valuations.Tables[0].Rows.Count == 1))
							{
								if (!isToolBarRender | getJobs)
								{
									if (!Globals.Ribbons.MainRibbon.shared.Online)
									{
										try
										{
											Globals.Ribbons.MainRibbon.cboTemplate.Enabled = true;
											string reportTmpWithId = LookupHelper.GetReportTemplateName(reportTemplateID.ToString());
											if (reportTmpWithId.Length > 0)
											{
												int templateIndex = 0;
												foreach (RibbonDropDownItem templateItem in Globals.Ribbons.MainRibbon.cboTemplate.Items)
												{
													if (templateItem.Tag.ToString() == reportTmpWithId.Split('^')[1])
													{
														Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex = templateIndex;
													}

													templateIndex++;
												}

												if (Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex > 0)
												{
													Globals.Ribbons.MainRibbon.btnGenerateReport.Enabled = true;
													Globals.Ribbons.MainRibbon.btnQA.Enabled = true;
												}
											}
										}
										catch (Exception e1)
										{
											SkipControlEvents = false;
											ExceptionPublisher.PublishEx(e1, true);
										}
									}
								}
								else
								{
									try
									{
										Globals.Ribbons.MainRibbon.cboTemplate.Enabled = true;
										string reportTmpWithId = LookupHelper.GetReportTemplateName(reportTemplateID.ToString());

										if (reportTmpWithId.Length > 0)
										{
											int templateIndex = 0;
											foreach (RibbonDropDownItem templateItem in Globals.Ribbons.MainRibbon.cboTemplate.Items)
											{
												if (templateItem.Tag.ToString() == reportTmpWithId.Split('^')[1])
												{
													Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex = templateIndex;
												}

												templateIndex++;
											}

											if (Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex > 0)
											{
												Globals.Ribbons.MainRibbon.btnGenerateReport.Enabled = true;
												Globals.Ribbons.MainRibbon.btnQA.Enabled = true;
											}
										}
									}
									catch (Exception e1)
									{
										SkipControlEvents = false;
										ExceptionPublisher.PublishEx(e1, true);
									}
								}
							}
							else
							{
								Globals.Ribbons.MainRibbon.cboTemplate.Enabled = true;
								string reportTmpWithId = LookupHelper.GetReportTemplateName(reportTemplateID.ToString());
								if (reportTmpWithId.Length > 0)
								{
									int templateIndex = 0;
									foreach (RibbonDropDownItem templateItem in Globals.Ribbons.MainRibbon.cboTemplate.Items)
									{
										if (templateItem.Tag.ToString() == reportTmpWithId.Split('^')[1])
										{
											Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex = templateIndex;
										}

										templateIndex++;
									}

									if (Globals.Ribbons.MainRibbon.cboTemplate.SelectedItemIndex > 0)
									{
										Globals.Ribbons.MainRibbon.btnGenerateReport.Enabled = true;
										Globals.Ribbons.MainRibbon.btnQA.Enabled = true;

										Globals.Ribbons.MainRibbon.btnQA.Checked = false;
									}
								}
							}
						}

						Globals.Ribbons.MainRibbon.cboScenarios.Enabled = true;
						Globals.Ribbons.MainRibbon.shared.LoadScenarios(jobID);

						if (scenarioID > 0 && Globals.Ribbons.MainRibbon.cboScenarios.Items.Count > 0)
						{
							int scIndex = 0;
							foreach (RibbonDropDownItem sItem in Globals.Ribbons.MainRibbon.cboScenarios.Items)
							{
								if (sItem.Tag.ToString() == scenarioID.ToString())
								{
									Globals.Ribbons.MainRibbon.cboScenarios.SelectedItemIndex = scIndex;
									break;
								}

								scIndex++;
							}
						}

						break;
					}

					jobIndex++;
				}

				if (!jobFound)
				{
					Globals.Ribbons.MainRibbon.Tabs[0].RibbonUI.ActivateTab("VPRibbon");
					System.Windows.MessageBox.Show(ElbeZo_Office_Plugin_Library.Properties.Resources.TextSpecifiedJobIsNotAvailablePleaseClickRefresh);
				}
			}

			return jobFound;
		}

		public DataSet GetValuationsTablesFromLocalDb(int jobID)
		{
			DataSet valuations = new DataSet();

			string[] tables = new string[] { "Valuations", "Valuations2", "Valuations3", "Valuations4", "Valuations5" };
			string sql;
			foreach (var item in tables)
			{
				sql = "SELECT * From [" + item + "]  with (nolock)";
				sql += " Where [JobID] = " + jobID;
				valuations.Merge(SqlCeHelper._ExecDataSet(sql));
			}

			return valuations;
		}
	}
}
