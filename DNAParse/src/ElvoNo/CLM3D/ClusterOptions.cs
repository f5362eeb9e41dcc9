using Newtonsoft.Json;
using System.Security.Cryptography.X509Certificates;

namespace ElvoNo.CLM3D
{
    /// <summary>
    /// The option to satisfy how an inclusion threshold should be met 
    /// when adding a match to a cluster.
    /// </summary>
    public enum InclusionThreshold
    {
        /// <summary>
        /// It takes 1 of 5 built in means to include a match in a cluster.
        /// </summary>
        Easy = 0,
        /// <summary>
        /// It takes all 5 built in means to get include a match in a cluster.
        /// </summary>
        Standard = 1,
        /// <summary>
        /// You define how to include a match via custom weight options.
        /// </summary>
        Strict = 2,
    }

    /// <summary>
    /// The option for how cluster analaysis should create a sort index.
    /// </summary>
    public enum SortOption
    {
        /// <summary>
        /// The sort is based on how many siblings a member is related to.
        /// </summary>
        ByInclusion = 0,

        /// <summary>
        /// The sort is based on how much dna this member shares with Self.
        /// </summary>
        BycM = 1,
    }

    /// <summary>
    /// The options to overcome data inconsistency:
    /// Dejavu is a single co-occurance both with sibling and Self. 
    /// The default, None, without a Tag Weight Option will not overcome Dejavu.
    /// </summary>
    public enum TagWeightOption
    {
        /// <summary>
        /// Will not overcome Dejavu.
        /// </summary>
        None = 0,           // tag weight based on self            
        /// <summary>
        /// Overcomes 1 type Dejavu.
        /// </summary>
        ClusterWeight = 1,  // tag weight based on cluster 
        /// <summary>
        /// Overcomes 1 and 2 types of Dejavu.
        /// </summary>
        ClusterFull = 2,    // tag weight based on cluster with cM sums    
        /// <summary>
        /// Overcomes type 3 Dejavu in Multi trees.
        /// </summary>
        SuperCluster = 3    // tag weight based on cluster and supercluster for Triangulation   
    }

    /// <summary>
    /// The options for how cluster analasis should create a sort index.
    /// </summary>
    public enum ClusterSortOption
    {
        /// <summary>
        /// Sorted by how many matches are in a cluster.
        /// </summary>
        BySize = 0,
        /// <summary>
        /// Sorted by how much DNA all matches share.
        /// </summary>
        BycM = 1,
        /// <summary>
        /// Multiple trees with clusters combined. Sorted by how many matches in a cluster.
        /// </summary>
        BySizeMulti = 2,
        /// <summary>
        /// Multiple trees with clusters combined. Sorted by how much DNA all matches share.
        /// </summary>
        BycMMulti = 3,
    }
}
