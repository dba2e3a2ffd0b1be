// Stand-in for the maker's publishing engine (Renlerio.MPC.Utilities.Publish.Support): the options a publish,
// unpublish or data maintenance run is given, its data sources and enums.
using System;
using System.Collections.Generic;
using System.Web.Configuration;
using Renlerio.MPC.Utilities.Publish.Support.IdLists;

namespace Renlerio.MPC.Utilities.Publish.Support
{
    public enum PurgeOption { NoPurge, AllPurge }

    public enum CompileOption { NoCompile }

    public enum PreCompileOption { None, ValidateImages }

    public enum StageOption { NoStage }

    public enum Verbosity { Normal }

    [Flags]
    public enum PublishInclude { None = 0, Tables = 1, Images = 2, Compositions = 4, Templates = 8, AuthTables = 16 }

    public enum PublishSelectiveType { Table, Image, Composition, Template, ConsumerTemplate, AuthTable }

    [Flags]
    public enum DataMaintOption { NoCompile = 0, Compile = 1, NoOptimize = 0, Optimize = 2 }

    public abstract class DataSourceBase
    {
        public string SourcePath { get; protected set; }
    }

    public sealed class StagedDataSource : DataSourceBase
    {
        public StagedDataSource(string path)
        {
            SourcePath = path;
        }
    }

    public sealed class GuidDataSource : DataSourceBase
    {
        public GuidDataSource(Guid identifier)
        {
            Identifier = identifier;
        }

        public Guid Identifier { get; private set; }
    }

    public sealed class PublishOptions
    {
        public PublishOptions(DataSourceBase sourceData)
        {
            SourceData = sourceData;
            SeriesList = new SeriesIdList();
        }

        public DataSourceBase SourceData { get; private set; }
        public SeriesIdList SeriesList { get; private set; }
        public PurgeOption PurgeOption { get; set; }
        public CompileOption CompileOption { get; set; }
        public PreCompileOption PreCompileOption { get; set; }
        public StageOption StageOption { get; set; }
        public bool UpdateServerDbRef { get; set; }
        public Verbosity Verbosity { get; set; }
        public bool DisplayCoercedData { get; set; }
        public bool PublishEmptyColumns { get; set; }
        public PublishInclude PublishInclude { get; set; }
        public PublishIdsOptions<PublishSelectiveType> ExcludePublishOptions { get; set; }
        public PublishIdsOptions<PublishSelectiveType> SelectivePublishOptions { get; set; }
    }
}

namespace Renlerio.MPC.Utilities.Publish.Support.IdLists
{
    public abstract class PublisherIdListBase
    {
        protected readonly List<string> _ids = new List<string>();

        public string CreateStringList()
        {
            return string.Join(",", _ids);
        }
    }

    public sealed class SeriesIdList : PublisherIdListBase
    {
        public bool IsAllSeries
        {
            get { return _ids.Count == 0; }
        }
    }
}

namespace Renlerio.MPC.Utilities.Publish.Support.Configuration
{
    public static class PublishSupportSettings
    {
        /// <summary>appSettings "PublishBatchSize", else 500.</summary>
        public static int BatchSize
        {
            get
            {
                int size;
                return int.TryParse(WebConfigurationManager.AppSettings["PublishBatchSize"], out size) && size > 0 ? size : 500;
            }
        }
    }
}
