/*
 * Prints the current Active Directory forest's name, then for each forest trust its enabled
 * top-level names paired with the trust target, and its excluded names, lowercased. The exit code
 * reports the outcome: 42 on success, 1 on an empty target name, 2 on any exception.
 */
using System;
using System.DirectoryServices.ActiveDirectory;

namespace ForestTrustTest
{
    class Program
    {
        static int Main(string[] args)
        {
            try
            {
                var forest = Forest.GetCurrentForest();
                Console.WriteLine(forest.Name);
                foreach (ForestTrustRelationshipInformation ftr in forest.GetAllTrustRelationships())
                {
                    // A null or empty target ends the run at once, so later trusts are never
                    // printed.
                    if (String.IsNullOrEmpty(ftr.TargetName))
                    {
                        Console.WriteLine("Empty ForestTrustRelationshipInformation TargetName");
                        return 1;
                    }

                    foreach (TopLevelName topLevelName in ftr.TopLevelNames)
                    {
                        if (topLevelName.Status == TopLevelNameStatus.Enabled)
                        {
                            // For example, name Corp.Example with target Other.Example prints
                            // "corp.example:other.example".
                            Console.WriteLine("{0}:{1}", topLevelName.Name.ToLowerInvariant(), ftr.TargetName.ToLowerInvariant());
                        }
                    }

                    foreach (string exceptionName in ftr.ExcludedTopLevelNames)
                    {
                        Console.WriteLine("Except " + exceptionName.ToLowerInvariant());
                    }
                }

                return 42;
            }
            catch (Exception e)
            {
                Console.WriteLine("ERROR: " + e.ToString());
            }
            // Reached only after the catch, since the try block returns on both its other paths.
            return 2;
        }
    }
}
