/*
 * Holds the application's fixed names, identifiers and messages, with nested classes for the timer
 * jobs, the tasks, logs and properties lists, user messages and page query-string names. Most
 * members are constants. The rest are static readonly fields built during type initialization, and
 * several are built from fields declared before them, so declaration order matters. The list and
 * page helpers append a ListsLevel name to a fixed stem, which gives each level its own list
 * title, list path and page file name. GetListsLevel in the check-rights control reads that suffix
 * back from a page URL.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace My
{
    public static class Consts
    {
        public static readonly Version ApplicationVersion = new Version("1.5.781.793");

        public const string mWorkflowParametersCstToday = "[today]";

        public const string mListItemColumnContentTypeId = "ContentTypeId";

        public const string mListFieldIdName = "ID";

        /// <summary>
        /// The delimiters do not overlap: "&lt;;&gt;" does not occur inside "&lt;;;&gt;" or
        /// "&lt;;;;&gt;", and "&lt;;;&gt;" does not occur inside "&lt;;;;&gt;". Splitting text on
        /// one level therefore leaves the other levels' separators intact. ControlAssignmentStages
        /// joins persons XML and an assignment type with mDelimiterL1 and expects exactly two parts
        /// when it splits them back.
        /// </summary>
        public const string mDelimiterL1 = "<;>";
        public const string mDelimiterL2 = "<;;>";
        public const string mDelimiterL3 = "<;;;>";


        /// <summary>
        /// The year feeds mApplicationTitleAndVersion and, through it, both JobScheduler job names,
        /// so changing it renames those jobs.
        /// </summary>
        public const int SharepointVersionYear = 2013;
        public const double SharepointVersionNumber = 15;

        public const string mApplicationName = "NorraNo";

        public const string mInstallerApplicationIdName = "HWS";

        public const string mApplicationShortName = "HPS";

        public const string mApplicationTitle = "HarePoint Workflow Scheduler";

        public const string mLogOSApplicationName = "Application";

        /// <summary>
        /// Private, yet the nested list classes can read it, and each of their mTemplateName values
        /// starts with it.
        /// </summary>
        private const string mListDefinitionNamePrefix = "LD";


        /// <summary>
        /// The two template GUID strings below are derived from these; ListTasks, ListLogs and
        /// ListProperties all take the site one.
        /// </summary>
        public static readonly Guid mFeatureSiteGuid = new Guid("a7d8c014-4af7-43bf-a900-0f87fdeb21d7");
        public static readonly Guid mFeatureWebGuid = new Guid("fe0d0c4e-b5c2-4b6f-a5bf-d512cfbc340a");

        /// <summary>
        /// These must stay below the GUIDs they format, because static initializers run in textual
        /// order. Guid.ToString() gives the hyphenated lower-case form without braces.
        /// </summary>
        public static readonly String mListsTemplatesGuidStringSite = mFeatureSiteGuid.ToString();
        public static readonly String mListsTemplatesGuidStringWeb = mFeatureWebGuid.ToString();


        /// <summary>
        /// Built from mApplicationTitle, a space and SharepointVersionYear, not from
        /// ApplicationVersion. The JobScheduler names append " Job" or " Job Logs Clearing" to it.
        /// </summary>
        public static readonly string mApplicationTitleAndVersion = mApplicationTitle + " " + SharepointVersionYear;

        public static readonly Guid mApplicationSolutionId = new Guid("4156e768-8dae-4d7e-be65-965709e22cf5");

        public const string mSenderRibbon = "Ribbon";
        public const string mSenderPage = "__Page";

        /// <summary>
        /// ASP.NET posts the name of the control that raised a postback in the __EVENTTARGET form
        /// field and its argument in __EVENTARGUMENT.
        /// </summary>
        public const string mPostBackEventTarget = "__EVENTTARGET";
        public const string mPostBackEventArgument = "__EVENTARGUMENT";

        /// <summary>
        /// These are internal names of built-in SharePoint columns: Created By is stored as Author
        /// and Modified By as Editor. LinkTitle is the Title column rendered as a link to the item.
        /// </summary>
        public const string mListColumnId = "ID";
        public const string mListColumnTitle = "Title";
        public const string mListColumnLinkTitle = "LinkTitle";
        public const string mListColumnItemCreated = "Created";
        public const string mListColumnItemModified = "Modified";
        public const string mListColumnItemCreatedBy = "Author";
        public const string mListColumnItemModifiedBy = "Editor";

        /// <summary>
        /// Covers New, Edit, Disp and Error only; indexing with any other ListDialogType value
        /// throws KeyNotFoundException.
        /// </summary>
        public static readonly Dictionary<ListDialogType, string> mListDialogTitles =
            new Dictionary<ListDialogType, string>()
            {
                { ListDialogType.New, "New"},
                { ListDialogType.Edit, "Edit"},
                { ListDialogType.Disp, "Display"},
                { ListDialogType.Error, "Error"}
            };

        /// <summary>
        /// ORs every value defined in BindingFlags into one mask. It therefore carries option flags
        /// such as DeclaredOnly and IgnoreCase, not only Public, NonPublic, Instance and Static,
        /// and those flags change how a reflection lookup behaves.
        /// </summary>
        public static readonly System.Reflection.BindingFlags mBindingFlagsAll =
            System.Enum.GetValues(typeof(System.Reflection.BindingFlags)).Cast<System.Reflection.BindingFlags>().Aggregate((it1, it2) => it1 | it2);

        public static class JobScheduler
        {
            public static readonly String mJobName = Consts.mApplicationTitleAndVersion + " Job";

            public static readonly string mJobNameLogsClearing = Consts.mApplicationTitleAndVersion + " Job Logs Clearing";

            public const string mPropertyVersion = "version";
        }

        public static class ListTasks
        {
            /// <summary>
            /// Unlike the other list classes, this postfix is a static field rather than a const.
            /// mTemplateName reads it during type initialization, so it must stay declared above
            /// that field.
            /// </summary>
            private static string mPostFix = "Tasks";

            /// <summary>
            /// Enum ToString gives the member name. For example, ListsLevel.Web yields
            /// mApplicationTitle + " Tasks Web".
            /// </summary>
            public static string mTitle(ListsLevel listsLevel)
            {
                return Consts.mApplicationTitle + " " + mPostFix + " " + listsLevel;
            }

            /// <summary>
            /// The title is used with its spaces, so mPath(ListsLevel.Web) is "/Lists/" followed by
            /// that same title.
            /// </summary>
            public static string mPath(ListsLevel listsLevel)
            {
                return "/Lists/" + mTitle(listsLevel);
            }

            public static readonly String mTemplateGuidString = Consts.mListsTemplatesGuidStringSite;

            /// <summary>
            /// "LD" + "HPS" + "Tasks" gives "LDHPSTasks"; the Replace has no effect here because
            /// the postfix contains no space.
            /// </summary>
            public static readonly String mTemplateName = Consts.mListDefinitionNamePrefix + Consts.mApplicationShortName + mPostFix.Replace(" ", ""); //   internal name with some prefix and cleared from spaces

            public const string mColumnEnabled = "enabled";

            public const string mColumnWebGuid = "webGuid";
            public const string mColumnWebName = "webName";

            /// <summary>
            /// The task name lives in the built-in Title column and is shown under the label in
            /// mColumnDisplayNameTaskName.
            /// </summary>
            public const string mColumnTaskName = "Title";

            public const string mColumnDisplayNameTaskName = "Task Name";

            public const string mColumnWfGuid = "workFlowGuid";
            public const string mColumnWfName = "workFlowName";

            public const string mColumnListName = "listName";
            public const string mColumnListGuid = "listGuid";

            public const string mColumnListItems = "listItems";

            public const string mColumnListViewGuid = "listViewGuid";

            public const string mColumnTriggersDescription = "triggersDescription";
            public const string mColumnTriggersType = "triggersType";
            public const string mColumnRecurs = "recurs";

            public const string mColumnTriggersList = "triggersList";

            public const string mColumnEventData = "eventData";
            public const string mColumnEventDataParamValues = "eventDataParamValues";

            public const string mColumnUserToRun = "userToRun";

            public const string mColumnCreatedTime = "createdTime";

            public const string mColumnLastRuns = "lastRuns";

            public const string mColumnRunStatusLinkToLog = "runStatusLinkToLog";

            public const string mColumnRunStatusesWithTimes = "runStatusesWithTimes";

            public const string mColumnWorkflowInProgressInfo = "workflowInProgressInfo";

            public const string mColumnAlwaysRunLastVersion = "alwaysRunLastVersion";

            public const string mColumnRunParallel = "runParallel";
        }

        public static class ListLogs
        {
            /// <summary>
            /// A const here, so unlike ListTasks the order of initializers does not matter.
            /// </summary>
            private const string mPostFix = "Logs";

            public static string mTitle(ListsLevel listsLevel)
            {
                return Consts.mApplicationTitle + " " + mPostFix + " " + listsLevel;
            }

            public static string mPath(ListsLevel listsLevel)
            {
                return "/Lists/" + mTitle(listsLevel);
            }

            public static readonly String mTemplateGuidString = Consts.mListsTemplatesGuidStringSite;

            /// <summary>
            /// Evaluates to "LDHPSLogs".
            /// </summary>
            public static readonly String mTemplateName = Consts.mListDefinitionNamePrefix + Consts.mApplicationShortName + mPostFix.Replace(" ", "");

            /// <summary>
            /// These column names are static readonly rather than const, so they cannot be used
            /// where C# requires a constant, such as switch case labels or attribute arguments.
            /// </summary>
            public static readonly string mColumnDateTime = "dateTime";

            public static readonly string mColumnDateTimeTicks = "dateTimeTicks";

            public static readonly string mColumnTaskName = "taskName";

            public static readonly string mColumnEvent = "event";

            public static readonly string mColumnDescription = "description";
        }

        public static class ListProperties
        {
            private const string mPostFix = "Properties";

            public static string mTitle(ListsLevel listsLevel)
            {
                return Consts.mApplicationTitle + " " + mPostFix + " " + listsLevel;
            }

            public static string mPath(ListsLevel listsLevel)
            {
                return "/Lists/" + mTitle(listsLevel);
            }

            public static readonly String mTemplateGuidString = Consts.mListsTemplatesGuidStringSite;

            /// <summary>
            /// Evaluates to "LDHPSProperties".
            /// </summary>
            public static readonly String mTemplateName = Consts.mListDefinitionNamePrefix + Consts.mApplicationShortName + mPostFix.Replace(" ", ""); //   internal name with some prefix and cleared from spaces

            public const string mColumnKey = "key";
            public const string mColumnValue = "value";

            public const string mValueTimerStartedApplicationVersion = "timerStartedApplicationVersion";
            public const string mValueActivatedApplicationVersion = "activatedApplicationVersion";
            public const string mValueInstalledProductsNames = "installedProductsNames";
            public const string mValueLogsClearingParams = "logsClearingParams";
            public const string mValueLogLevel = "logLevel";
            public const string mValueWorkflowsCountInParallel = "workflowsCountInParallel";
            public const string mValueDelayBetweenRunningWorkflows = "delayBetweenRunningWorkflows";
        }

        /// <summary>
        /// Keys are upper-case hyphenated GUID strings and the default comparer is case-sensitive.
        /// A lookup with Guid.ToString() output, which is lower-case, misses unless the key is
        /// upper-cased first.
        /// </summary>
        public static readonly Dictionary<String, String> mSharepointProductsNamesByCodes =
            new Dictionary<String, String>()
            {
                { "BEED1F75-C398-4447-AEF1-E66E1F0DF91E", "SharePoint Foundation 2010" },
                { "1328E89E-7EC8-4F7E-809E-7E945796E511", "Search Server Express 2010" },
                { "B2C0B444-3914-4ACB-A0B8-7CF50A8F7AA0", "SharePoint Server 2010 Standard Trial" },
                { "3FDFBCC8-B3E4-4482-91FA-122C6432805C", "SharePoint Server 2010 Standard" },
                { "88BED06D-8C6B-4E62-AB01-546D6005FE97", "SharePoint Server 2010 Enterprise Trial" },
                { "D5595F62-449B-4061-B0B2-0CBAD410BB51", "SharePoint Server 2010 Enterprise" },
                { "BC4C1C97-9013-4033-A0DD-9DC9E6D6C887", "Search Server 2010 Trial" },
                { "08460AA2-A176-442C-BDCA-26928704D80B", "Search Server 2010" },
                { "84902853-59F6-4B20-BC7C-DE4F419FEFAD", "Project Server 2010 Trial" },
                { "ED21638F-97FF-4A65-AD9B-6889B93065E2", "Project Server 2010" },
                { "926E4E17-087B-47D1-8BD7-91A394BC6196", "Office Web Companions 2010" },
                { "35466B1A-B17B-4DFB-A703-F74E2A1F5F5E", "Project Server 2013" },
                { "BC7BAF08-4D97-462C-8411-341052402E71", " Project Server 2013 Preview" },
                { "C5D855EE-F32B-4A1C-97A8-F0A28CE02F9C", "SharePoint Server 2013" },
                { "CBF97833-C73A-4BAF-9ED3-D47B3CFF51BE", "SharePoint Server 2013 Preview" },
                { "B7D84C2B-0754-49E4-B7BE-7EE321DCE0A9", "SharePoint Server 2013 Enterprise" },
                { "298A586A-E3C1-42F0-AFE0-4BCFDC2E7CD0", "SharePoint Server 2013 Enterprise Preview" },
                { "D6B57A0D-AE69-4A3E-B031-1F993EE52EDC", "Microsoft Office Web Apps Server 2013" },
                { "9FF54EBC-8C12-47D7-854F-3865D4BE8118", "SharePoint Foundation 2013" },
                { "CCD2BE5B-DCB6-4FBE-8087-3E5C82244473", "SharePoint Foundation 2013 Preview" }
            };

        /// <summary>
        /// Each of the four names matches a value of mSharepointProductsNamesByCodes exactly, so a
        /// product name looked up by code can be compared against this array with plain string
        /// equality.
        /// </summary>
        public static readonly String[] mSharepointProductsNamesAdvancedWorkflowInitiationDataXml = new String[] { "SharePoint Server 2010 Enterprise", "SharePoint Server 2010 Enterprise Trial", "SharePoint Foundation 2013", "SharePoint Foundation 2013 Preview" };

        /// <summary>
        /// For example, ListsLevel.Site gives "NorraNoListTasksMenuItemSite".
        /// </summary>
        public static String mListTasksMenuItemDescription(ListsLevel listsLevel)
        {
            return "NorraNoListTasksMenuItem" + listsLevel;
        }

        public static String mListTasksItemMenuItemDescription(ListsLevel listsLevel)
        {
            return "NorraNoListTasksItemMenuItem" + listsLevel;
        }

        /// <summary>
        /// For example, ListsLevel.Site gives "PageMainSite.aspx". GetListsLevel later strips
        /// ".aspx" and lowercases this to "pagemainsite", which ends with "site".
        /// </summary>
        public static String mPageMain(ListsLevel listsLevel)
        {
            return "PageMain" + listsLevel + ".aspx";
        }

        public static String mPageListItems(ListsLevel listsLevel)
        {
            return "PageListItems" + listsLevel + ".aspx";
        }

        public static String mPageWorkflowParameters(ListsLevel listsLevel)
        {
            return "PageWorkflowParameters" + listsLevel + ".aspx";
        }

        public static String mPageLogs(ListsLevel listsLevel)
        {
            return "PageLogs" + listsLevel + ".aspx";
        }

        public static class Descriptions
        {
            public const string mTimerNotStarted = "The scheduling has not been started. You need to restart SharePoint Timer service.";
            /// <summary>
            /// This can be a const because every operand, including Consts.mApplicationTitle, is
            /// itself a const.
            /// </summary>
            public const string mJobsDisabled = "Scheduling disabled. Please turn on " + Consts.mApplicationTitle + " job definition in Central Administration.";

            public const string mWorkflowError = "Workflow error.";
            public const string mWorkflowManagerError = "Sharepoint Workflow Manager error.";
            public const string mWorkflowLastNotFound = "Last workflow not found.";

            public const string mEnteredValueNotEntered = "Enter value.";
            public const string mEnteredValueNotValid = "Enter valid number.";
        }

        public static class PageParametersNames
        {
            //// class PageListItems
            public const string mPageListItemsRadioButtonId = "radioButtonId";

            //// UserControlWorkflowParameters
            public const string mStaticVariablesGuid = "StaticVariablesGuid";

            //// class PageWorkflowParameters
            public const string mMenuParamAction = "CustomAction";

            public const string mMenuParamListGuid = "ListId";
            public const string mMenuParamListItemId = "ItemId";

            public const string mMenuParamSourceUrl = "Source";

            //// ListItemPopUp
            public const string mListItemPopUpListItemId = "ID";
            /// <summary>
            /// SharePoint adds IsDlg to the URL of a page opened in its modal dialog.
            /// </summary>
            public const string mListItemPopUpIsDialogMode = "IsDlg";

            //// Request.QueryString
            public const string mListItemUrl = "URL";
        }

        /// <summary>
        /// GetExecutingAssembly returns the assembly that contains this code, whoever calls it.
        /// FullName includes the assembly's name, version, culture and public key token.
        /// </summary>
        public static string mAssemblyFullName
        {
            get
            {
                System.Reflection.Assembly executingAssembly = System.Reflection.Assembly.GetExecutingAssembly();
                if (executingAssembly != null)
                {
                    return executingAssembly.FullName;
                }
                return null;
            }
        }

        public static readonly byte[] mVector = {
                        0x0A,
                        0xB4,
                        0x27,
                        0x96,
                        0x7B,
                        0x5A,
                        0xE0,
                        0xFA,
                        0xE3,
                        0x7C,
                        0x2A,
                        0x61,
                        0x30,
                        0xF1,
                        0x17,
                        0x42
                    };

        public static readonly byte[] mKey = new byte[32];

        public static readonly string[] mWorkflowParamTypesExtended =
            {
                    "UserMulti",
                    "URL",
                    "HybridUser"
                };

        /// <summary>
        /// Names of the initiation parameters that hold people.
        /// </summary>
        public static readonly string[] mUserNames = { "Approvers", "Reviewers", "CC" };

        /// <summary>
        /// The name ends with mInstallerApplicationIdName and is used together with
        /// mInstallerFullRemovingKeyValue.
        /// </summary>
        public static readonly String mInstallerFullRemovingKeyName = "harepoint_installer_removedata_" + Consts.mInstallerApplicationIdName;
        public static readonly string mInstallerFullRemovingKeyValue = "remove";
    }
}
