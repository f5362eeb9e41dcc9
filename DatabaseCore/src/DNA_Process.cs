/*
 * SQLite row logging one processing run for a kit row (dk_id). It records start and end times, the
 * parameters and results text, which gather steps ran, and the cM bounds.
 */
using System;

namespace DatabaseCore
{
    public class DNA_Process
    {
        [SQLite.PrimaryKey, SQLite.AutoIncrement]
        public int Id { get; set; }
        public int dk_id { get; set; }
        public DateTime start_time { get; set; }
        public DateTime end_time { get; set; }
        public string parameters { get; set; }
        public string results { get; set; }
        public bool ranICW { get; set; }
        public bool ranTree { get; set; }
        public bool ranChromosome { get; set; }
        public float mincM { get; set; }
        public float maxcM { get; set; }
        /// <summary>
        /// finishcM sits alongside the min and max bounds of the run.
        /// </summary>
        public float finishcM { get; set; }

        public string dg_version { get; set; }


    }
}
