/*
 * Adds one Visual Studio command that jumps from a type name to the source file declaring that
 * class. OnConnection registers the command and keeps the host object that Exec needs. QueryStatus
 * reports the command as enabled. With text selected, Exec uses that text as the type name. With
 * no selection, it reads the surrounding markup tag's typename and method attributes instead.
 * RecursiveFindProjectItem then searches the solution's .cs and .vb files through their code
 * models, and Exec opens the first match and, if a method name was found, searches that file for
 * it.
 */
using System;

using EnvDTE;
using EnvDTE80;
using Extensibility;
namespace MyTextSelection
{
    public partial class Connect : IDTExtensibility2, IDTCommandTarget
	{
		private DTE2 _applicationObject;
		private AddIn _addInInstance;

		public Connect()
		{
		}

		public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref System.Array custom)
		{
			_applicationObject = (DTE2)application;
			_addInInstance = (AddIn)addInInst;
			// The command is only created in UI setup mode, so it is registered once rather than
			// on every load.
			if(connectMode == ext_ConnectMode.ext_cm_UISetup)
			{
				object[] contextGUIDS = new object[] { };
				Commands2 commands = (Commands2)_applicationObject.Commands;
				// The host exposes this command as the add-in's Connect class plus this name, the
				// string QueryStatus and Exec compare against.
				commands.AddNamedCommand2(_addInInstance, "MyTextSelection", "MyTextSelection", "Opens the selected class", true, 59, ref contextGUIDS, (int)vsCommandStatus.vsCommandStatusSupported+(int)vsCommandStatus.vsCommandStatusEnabled, (int)vsCommandStyle.vsCommandStylePictAndText, vsCommandControlType.vsCommandControlTypeButton);
			}
		}

		public void OnDisconnection(Extensibility.ext_DisconnectMode disconnectMode, ref System.Array custom)
		{
		}

		public void OnAddInsUpdate(ref System.Array custom)
		{
		}

		public void OnStartupComplete(ref System.Array custom)
		{
		}

		public void OnBeginShutdown(ref System.Array custom)
		{
		}

		public void QueryStatus(string commandName, EnvDTE.vsCommandStatusTextWanted neededText, ref EnvDTE.vsCommandStatus status, ref object commandText)
		{
			// Status is only set when no text is requested, and commands other than this one are
			// left untouched.
			if(neededText == EnvDTE.vsCommandStatusTextWanted.vsCommandStatusTextWantedNone)
			{
				if(commandName == "MyTextSelection.Connect.MyTextSelection")
				{
					status = vsCommandStatus.vsCommandStatusEnabled | vsCommandStatus.vsCommandStatusSupported;
					return;
				}
			}
		}

		public void Exec(string commandName, EnvDTE.vsCommandExecOption executeOption, ref object varIn, ref object varOut, ref bool handled)
		{
			// Starting false lets commands that are not this one pass through as unhandled.
			handled = false;
			if(executeOption == vsCommandExecOption.vsCommandExecOptionDoDefault)
			{
				if(commandName == "MyTextSelection.Connect.MyTextSelection")
				{
					handled = true;
					try
					{
						string typeName="";
						string functionName="";
						string strText="";
						string[] strTextArray;
						TextSelection objTextSelection;
						objTextSelection = (TextSelection)_applicationObject.ActiveDocument.Selection;

						// With nothing selected, the text around the caret is widened until it
						// spans a whole tag.
						if (objTextSelection.Text == string.Empty)
 						{
							EditPoint objEditPointTop = objTextSelection.TopPoint.CreateEditPoint();

							EditPoint objEditPointBottom = objTextSelection.BottomPoint.CreateEditPoint();


							objEditPointTop.WordLeft(1);
							objEditPointBottom.WordRight(1);
							// The top point moves back one word, or up one line when it is at a
							// line start, until the captured text contains "<" or the document
							// start is reached.
							while(true)
							{
								if(objEditPointTop.AtStartOfLine)
									objEditPointTop.LineUp(1);
								else
									objEditPointTop.WordLeft(1);

								strText = objEditPointTop.GetText(objEditPointBottom);
								if(strText.ToLower().IndexOf("<")>=0)
									break;
								if(objEditPointTop.AtStartOfDocument)
									break;

							}
							
							// The bottom point mirrors the top loop, moving forward until the
							// captured text contains ">" or the document end is reached.
							while(true)
							{
								if(objEditPointBottom.AtEndOfLine)
									objEditPointBottom.LineDown(1);
								else
									objEditPointBottom.WordRight(1);


								strText = objEditPointTop.GetText(objEditPointBottom);
				
								if(strText.ToLower().LastIndexOf(">")>=0)
									break;
								if(objEditPointBottom.AtEndOfDocument)
									break;
							}

							// Attributes are split on spaces, so each must be one token. For
							// typename="Shop.Customer", "=" is at index 8, the value starts at 10,
							// and its length is 22-8-2=12, giving Shop.Customer.
							strTextArray = strText.Split(' ');
							foreach(string strItem in strTextArray)
							{
								if(strItem.ToLower().Trim().IndexOf("typename=")==0)
									typeName = strItem.Substring(strItem.IndexOf("=")+2,strItem.LastIndexOf("\"")-strItem.IndexOf("=")-2).Trim(' ','"','\'');
								if(strItem.ToLower().IndexOf("selectmethod=")>=0)
									functionName = strItem.Substring(strItem.IndexOf("=")+2,strItem.LastIndexOf("\"")-strItem.IndexOf("=")-2).Trim(' ','"','\'');
							}

							// selectmethod takes priority. Otherwise the last insertmethod or
							// updatemethod token seen wins.
							if(functionName==string.Empty)
								foreach(string strItem in strTextArray)
								{
									if(strItem.ToLower().IndexOf("insertmethod=")>=0 || strItem.ToLower().IndexOf("updatemethod=")>=0)
										functionName = strItem.Substring(strItem.IndexOf("=")+2,strItem.LastIndexOf("\"")-strItem.IndexOf("=")-2).Trim(' ','"','\'');
								}

						}
						else
						{
							// A manual selection names only the type, so no method search follows.
							typeName = objTextSelection.Text.Trim();
							functionName = "";
						}
							
						if(typeName == string.Empty)
							return;

						ProjectItem prjItem=null;

						Solution objSolution = _applicationObject.Solution;

						// Solution and ProjectItems collections are 1-based, hence the i+1 and j+1
						// indexes.
						for(int i=0;i<objSolution.Count;i++)
						{
							Project prj = objSolution.Item(i+1);
							if(prj==null || prj.ProjectItems==null)
								continue;
							for(int j=0;j<prj.ProjectItems.Count;j++)
							{
								ProjectItem prjItemChild = prj.ProjectItems.Item(j+1);

								prjItem = RecursiveFindProjectItem(prjItemChild,typeName);

								if(prjItem!=null)
									break;
							}
							if(prjItem!=null)
								break;

						}
						
						if(prjItem!=null)
						{
						
							Window objWindow = prjItem.Open(Constants.vsViewKindCode);
							objWindow.Activate();
							objWindow.Visible = true;
							if(!string.IsNullOrEmpty(functionName))
							{
								// The search is literal, whole-word and case-insensitive within
								// the newly opened document.
								_applicationObject.Find.FindWhat = functionName;
								_applicationObject.Find.Target = vsFindTarget.vsFindTargetCurrentDocument;
								_applicationObject.Find.MatchCase = false;
								_applicationObject.Find.MatchWholeWord = true;
								_applicationObject.Find.MatchInHiddenText = true;
								_applicationObject.Find.PatternSyntax = vsFindPatternSyntax.vsFindPatternSyntaxLiteral;
								_applicationObject.Find.Action = vsFindAction.vsFindActionFind;

								_applicationObject.Find.Execute();
							}
						}
					}
					catch(Exception ex)
					{
						// Any failure, such as a missing active document or a malformed attribute
						// token, ends in a message box, and the command still counts as handled.
						System.Windows.Forms.MessageBox.Show("Error: \n"+ex.Message);
					}
					return;
				}

			}
		}

		/// <summary>
		/// Returns the first item, depth first, whose file declares a class matching the last
		/// dotted segment of name, or null. File names containing "Assembly" are skipped.
		/// </summary>
		private ProjectItem RecursiveFindProjectItem(ProjectItem prjItem,string name)
		{
			ProjectItem prj = null;
			if(prjItem!=null && (prjItem.Name.ToLower().EndsWith(".cs")||prjItem.Name.ToLower().EndsWith(".vb")) && prjItem.Name.IndexOf("Assembly")==-1)
			{
				// A window the user already has open is left open, with its unsaved edits.
				bool wasOpen = prjItem.get_IsOpen();
				// The file is opened in a code window before its FileCodeModel is read.
				Window objWindow = prjItem.Open(Constants.vsViewKindCode);
				FileCodeModel prjItemModel = prjItem.FileCodeModel;
				if(prjItemModel==null)
					return null;
				CodeElements objElements = prjItemModel.CodeElements;
				if(objElements==null)
					return null;
				// Loop namespaces.
				for(int i=0;i<objElements.Count;i++)
				{
					CodeElement objCodeElement = objElements.Item(i+1);
					if(objCodeElement!=null && objCodeElement.Kind==vsCMElement.vsCMElementNamespace)
					{
						// A namespace is searched when the whole name contains its name
						// case-insensitively, or when name has no dot. "Shop.Customer" searches
						// namespace Shop, while "Customer" searches every namespace. Only the
						// namespace's direct children are checked.
						if(name.ToLower().IndexOf(objCodeElement.Name.ToLower())>=0 || name.IndexOf(".")==-1)
							for(int j=0;j<objCodeElement.Children.Count;j++)
							{

								CodeElement codeElementClass = objCodeElement.Children.Item(j+1);
								if(codeElementClass!=null && codeElementClass.Kind==vsCMElement.vsCMElementClass)
								{
									string strName=name;
									if(name.LastIndexOf(".")>=0)
										strName = name.Substring(name.LastIndexOf(".")+1);

									if(strName.ToLower()==codeElementClass.Name.ToLower())
									{
										prj = prjItem;
										break;
									}
								}
							}
					}
					else if(objCodeElement.Kind==vsCMElement.vsCMElementClass)
					{
						// Classes declared outside any namespace are matched on the same last
						// segment.
						string strName=name;
						if(name.LastIndexOf(".")>=0)
							strName = name.Substring(name.LastIndexOf(".")+1);
						
						if(strName.ToLower()==objCodeElement.Name.ToLower())
						{
							prj = prjItem;
							break;
						}
					}
				}

				// Only windows this search opened are closed, discarding nothing the user had
				// open.
				if(!wasOpen)
					objWindow.Close(vsSaveChanges.vsSaveChangesNo);

			}

			if(prj!=null)
				return prj;

			// If the item itself did not match, its child items are searched in order.
			if(prjItem!=null && prjItem.ProjectItems!=null && prjItem.ProjectItems.Count>0)
			{
				for(int k=0;k<prjItem.ProjectItems.Count;k++)
				{
					ProjectItem prjItemChild = prjItem.ProjectItems.Item(k+1);
					
					prj = RecursiveFindProjectItem(prjItemChild,name);
					
					if(prj!=null)
						return prj;
						

				}
			}
			// Reaching here means no match was found below this item.
			return prj;
		}


	}
}
