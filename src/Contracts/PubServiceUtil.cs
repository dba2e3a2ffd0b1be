/*
 * Decides which relative file paths may be uploaded or deleted by matching them against fixed
 * folder-and-extension patterns. A path is first normalised to forward slashes and then split into
 * folder and name. The folder must equal a pattern's folder exactly, and the name must end with
 * the pattern's suffix, both ignoring case.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Renlerio.Services.Publisher.Contracts
{
    public static class PubServiceUtil
    {
        /// <summary>
        /// The values combine as bit flags; with neither bit set, EnumFilePatterns yields nothing.
        /// </summary>
        [Flags]
        public enum IncludeFilePattern
        {
            All = 1,
            Workflow = 2
        }

        private static readonly string[] _allPatterns =
        {
            "Custom/*.js",
            "Custom/*.css",
            "Custom/*.html",
            "Custom/Images/*.png",
            "Custom/Images/*.jpg",
            "Custom/Images/*.gif"
        };

        private static readonly string[] _workflowPatterns =
        {
            "Workflow/*.xml"
        };

        public static IEnumerable<string> EnumFilePatterns(IncludeFilePattern include)
        {
            // A lazy iterator: All yields the six Custom patterns, and Workflow then adds the xml
            // pattern.
            if ((include & IncludeFilePattern.All) != 0)
                foreach (var pattern in _allPatterns)
                    yield return pattern;

            if ((include & IncludeFilePattern.Workflow) != 0)
                foreach (var pattern in _workflowPatterns)
                    yield return pattern;
        }

        public static string GetTargetFileFolder(string file)
        {
            if (file == null)
                throw new ArgumentNullException("file");

            // Returns the whole normalised path, not just its folder: \Custom\site.js becomes
            // 'Custom/site.js'.
            return file.Replace('\\', '/').TrimStart('/');
        }

        /// <summary>
        /// Workflow xml files match for upload but not for delete.
        /// </summary>
        public static bool IsValidForDelete(string file)
        {
            return matchesAny(file, EnumFilePatterns(IncludeFilePattern.All));
        }

        public static bool IsValidForUpload(string file)
        {
            return matchesAny(file, EnumFilePatterns(IncludeFilePattern.All | IncludeFilePattern.Workflow));
        }

        private static bool matchesAny(string file, IEnumerable<string> patterns)
        {
            if (string.IsNullOrEmpty(file))
                return false;

            string dir, name;
            splitPath(GetTargetFileFolder(file), out dir, out name);

            return patterns.Any(pattern =>
            {
                string patternDir, patternName;
                splitPath(pattern, out patternDir, out patternName);

                return string.Equals(dir, patternDir, StringComparison.OrdinalIgnoreCase) &&
                       name.EndsWith(patternName.TrimStart('*'), StringComparison.OrdinalIgnoreCase);
            });
        }

        private static void splitPath(string path, out string dir, out string name)
        {
            // With no '/', the index is -1, so dir is empty and name is the whole path; a trailing
            // '/' leaves name empty, which matches no pattern.
            int pos = path.LastIndexOf('/');
            dir = pos < 0 ? string.Empty : path.Substring(0, pos);
            name = path.Substring(pos + 1);
        }
    }
}
