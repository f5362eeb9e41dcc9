/*
 * Turns a set of matches, each with a shared cM value, and their shared-match pairs into clusters,
 * then writes them out as an Excel workbook, an HTML chart and a CSV. Options, TagKits and
 * Ancestors are set on the object first. Then ReadMatches loads Matches and ReadICWs keeps only
 * pairs whose two IDs were loaded. FindClusters pares that data, takes one cluster at a time
 * through FindhighestClusters, and folds single matches back into groups they share enough matches
 * with. WriteData orders the clusters, optionally into superclusters through SortByInclusion and
 * FindRelatedClusters, draws the matrix and fills CompactAncestors and maxCluster, which
 * BuildClusterTrees reads afterwards; progress goes out through ProgressChanged, and FromFolder
 * reads settings back from charts already written.
 */
using OfficeOpenXml;
using System;
using System.Collections.Generic;
using CsvHelper;
using System.Linq;
using System.Drawing;
using OfficeOpenXml.Style;
using System.Text.RegularExpressions;
using System.IO;
using System.Web;
using DatabaseCore;
using DNAParse;

namespace ElvoNo.CLM3D
{
    public class ClusterTool
    {
        /// <summary>
        /// FindClusters tests this flag after each cluster it finds and stops asking for more once
        /// it is true.
        /// </summary>
        private bool Cancel = false;

        /// <summary>
        /// Holds one entry per ancestor record that WriteData finds tied to a charted match. Each
        /// entry has a new GUID key plus the match IDs, display labels, person IDs and cluster
        /// numbers gathered for it. Lookups compare keys with ==. BuildClusterTrees reads the
        /// cluster numbers back as strings, so it has to run after WriteData has filled this.
        /// </summary>
        private Dictionary<DatabaseCore.CL_Ancestor, AncestorStats> CompactAncestors = new Dictionary<DatabaseCore.CL_Ancestor, AncestorStats>();

        // Tags: tag name and the list of MatchIDs tagged with it
        public Dictionary<String, List<String>> TagKits = new Dictionary<string, List<string>>();
        /// <summary>
        /// Each entry is a directed pair read as "ICWID is among MatchID's shared matches". The
        /// direction matters. FindhighestClusters scores a match by the rows where it is the ICWID.
        /// Removal takes points off through the MatchID side. The chart fills cell (row, column)
        /// only when the row match is the ICWID, so a pair listed one way fills one of the two
        /// mirrored cells.
        /// </summary>
        public List<DatabaseCore.CL_ICW> ICWs;
        /// <summary>
        /// FindClusters builds these pairs for every two distinct kits that share a tag, in both
        /// directions, so a tag on three kits gives six pairs. ClusterWeight counts half of them
        /// when scoring, and SuperCluster counts them twice in FindRelatedClusters.
        /// </summary>
        public List<DatabaseCore.CL_ICW> TagICWs;
        /// <summary>
        /// Each ancestor record is tied to a match by MatchID. PareMatches trims the birth and
        /// death dates to a year where it can. WriteData reads this list with no null test, so it
        /// has to be set before charting, even if it is empty.
        /// </summary>
        public List<DatabaseCore.CL_Ancestor> Ancestors;
        /// <summary>
        /// Chromosome segment rows keyed by KitID. PareMatches keeps only the rows whose kit is
        /// still in Matches, and WriteData writes the rest into the page as chromoData when any
        /// remain.
        /// </summary>
        public List<DatabaseCore.CMA_Chromo> Chromos;
        /// <summary>
        /// Keyed by match ID. ReadMatches fills it with only the rows inside the cM range of
        /// Options, and PareMatches removes entries from it. Clusters, chart positions and CSV
        /// lines all look their matches up here by ID, so every ID in a cluster must still be a key
        /// when WriteData runs.
        /// </summary>
        public Dictionary<string, DatabaseCore.CL_Match> Matches;
        /// <summary>
        /// Holds the settings used for reading, clustering and drawing: the cM range, tag filters
        /// and tag weighting, threshold, the two sort modes, the midline flag, company and kit ID.
        /// WriteData also copies most of them into the chart's meta tags.
        /// </summary>
        public MetaData Options = new MetaData();
        /// <summary>
        /// FindClusters stores its result here. Each inner list holds the match IDs of one cluster,
        /// in the order FindhighestClusters ranked them, with matches folded in later added at the
        /// end. WriteData sorts, numbers and draws these lists.
        /// </summary>
        private List<List<string>> Clusters;
        /// <summary>
        /// Integer holder for the max cluster found.  Used for file naming
        /// </summary>
        public int maxCluster = 0;
        /// <summary>
        /// BuildClusterTrees saves its files in this folder. WriteData overwrites it with its own
        /// Folder argument, so files follow the last chart written.
        /// </summary>
        public string ExportDir = ".\\";
        /// <summary>
        /// Solid fills for the worksheets, picked with (cluster - 1) % 9: cluster 1 takes the first
        /// entry and cluster 10 takes it again. Entry i has the same RGB as the template's
        /// gf-relation-inside-cluster-(i + 1) class, so sheet and page colours agree for the first
        /// nine clusters.
        /// </summary>
        private List<System.Drawing.Color> ExcelColorChoices = new List<System.Drawing.Color>() { Color.FromArgb(102, 0, 204), Color.FromArgb(229, 87, 29), Color.FromArgb(53, 58, 144), Color.FromArgb(51, 102, 0), Color.FromArgb(204, 0, 0), Color.FromArgb(0, 177, 174), Color.FromArgb(241, 137, 175), Color.FromArgb(95, 189, 71), Color.FromArgb(226, 0, 127), Color.FromArgb(238, 156, 0) };
        private List<String> ColorChoices = new List<string>() { "", "rgba(102, 0, 204, 1)", "rgba(229, 87, 29, 1)", "rgba(53, 58, 144, 1)", "rgba(051, 102, 000, 1)", "rgba(204, 0, 0, 1)", "rgba(0, 177, 174, 1)", "rgba(241, 137, 175, 1)"
                , "rgba(95, 189, 71, 1)", "rgba(226, 0, 127, 1)", "rgba(238, 156, 0, 1)"};

        /// <summary>
        /// Holds the head of every chart page, up to the last closing style tag. WriteData replaces
        /// the %name%-style placeholders in a copy and then appends the data script. FromFolder's
        /// regex reads the meta tags back, and it needs each tag in single quotes with name before
        /// content. The style block defines four class families, inside, outside-top,
        /// outside-bottom and highlight, each numbered 1 to 10, and the chart picks a number with
        /// (cluster - 1) % 10 + 1.
        /// </summary>
        private string HTMLLead = @"<!doctype html>
<html>
    <head>
        <meta charset='utf-8'>
        <meta name='Name' content='%name%' >
        <meta name='KitID' content='%kitid%' >
        <meta name='HightlightMidline' content='%midline%' >
        <meta name='SortBy' content='%sortby%' >
        <meta name='Threshold' content='%threshold%' >
        <meta name='ClusterSort' content='%clustersort%' >
        <meta name='TagWeight' content='%tagweight%' >
        <meta name='IncludeOrphans' content='%includeorphans%' >
        <meta name='mincM' content='%mincm%' >
        <meta name='maxcM' content='%maxcm%' >
        <meta name='IncludeTags' content='%includetags%' >
        <meta name='ExcludeTags' content='%excludetags%' >
        <meta name='Surname' content='%surname%' >
        <title>Collins Leeds Chart</title>
<script src=""https://code.jquery.com/jquery-3.3.1.min.js"" crossorigin=""anonymous""></script>
<script src=""https://cdnjs.cloudflare.com/ajax/libs/lodash.js/4.17.11/lodash.min.js"" integrity=""sha256-7/yoZS3548fXSRXqc/xYzjsmuW3sFKzuvOCHd06Pmps="" crossorigin=""anonymous""></script>
<script src=""https://cdn.example/scripts/CLM/PaiThai_1_0.js""></script>
<script src=""https://cdn.example/scripts/CLM/main_1_0.js""></script>
<link rel=""stylesheet"" href=""https://cdnjs.cloudflare.com/ajax/libs/pure/1.0.0/tables.css"" integrity=""sha256-4Q3WZbuicGPq4HThPXJpc79rd+vOhW6AE/OPIt4QU+A="" crossorigin=""anonymous"" />
<link rel=""stylesheet"" href=""https://use.fontawesome.com/releases/v5.6.3/css/all.css"" integrity=""sha384-UHRtZLI+pbxtHCWp1t77Bi1L4ZtiqrqD80Kn4Z8NTSRyMA2Fd33n5dQ8lWUE00s/"" crossorigin=""anonymous"">
<style Type=""text/css"">
.pop-up-form {
    /* This way it could be display flex or grid or whatever also. */
    display: none;
    /* Probably need media queries here */
    width: 300px;
    max-width: 100%;
    height: 440px;
    max-height: 100%;
    position: fixed;
    z-index: 100;
    left: 50%;
    top: 50%;
    /* Use this for centering if unknown width/height */
    transform: translate(-50%, -50%);
    /* If known, negative margins are probably better (less chance of blurry text). */
    /* margin: -200px 0 0 -200px; */
    background: white;
    box-shadow: 0 0 60px 10px rgba(0, 0, 0, 0.9);
    z-index: 100000;
}


/* Add styles to the form container */

.form-container {
    max-width: 300px;
    padding: 10px;
    background-color: white;
}


    /* Full-width input fields */

    .form-container input[type=text],
    .form-container input[type=password],
    .form-container select {
        width: calc(100% - 30px);
        padding: 15px;
        margin: 5px 0 22px 0;
        border: none;
        background: #f1f1f1;
    }

    .form-container select {
        width: 100%;
    }


    /* When the inputs get focus, do something */

    .form-container input[type=text]:focus,
    .form-container input[type=password]:focus .form-container select:focus {
        background-color: #ddd;
        outline: none;
    }


    /* Set a style for the submit/login button */

    .form-container .btn {
        background-color: #4CAF50;
        color: white;
        padding: 16px 20px;
        border: none;
        cursor: pointer;
        width: 100%;
        margin-bottom: 10px;
        opacity: 0.8;
    }


    /* Add a red background color to the cancel button */

    .form-container .cancel {
        background-color: red;
    }


    /* Add some hover effects to buttons */

    .form-container .btn:hover,
    .open-button:hover {
        opacity: 1;
    }

.gf-tag-container {
    display: inline-block;
    width: 25px;
}

    .gf-tag-container img {
        height: 22px;
        margin-bottom: -4px;
    }

    .gf-tag-container.no-style {
        width: fit-content !important;
        margin-left: 7px;
    }

.gf-shape-circle {
    height: 19px;
    width: 19px;
    border-radius: 50%;
    display: inline-block;
    border: 1px solid rgba(0, 0, 0, .25);
    margin-left: 5px;
    margin-bottom: -3px;
}

.gf-shape-heart {
    position: relative;
    width: 25px;
    height: 22px;
    margin: 0px 3px;
}

    .gf-shape-heart:before,
    .gf-shape-heart:after {
        position: absolute;
        content: "";
        left: 12px;
        top: 0;
        width: 12px;
        height: 20px;
        border-radius: 12px 12px 0 0;
        transform: rotate(-45deg);
        transform-origin: 0 100%;
    }

    .gf-shape-heart:after {
        left: 0;
        transform: rotate(45deg);
        transform-origin: 100% 100%;
    }

.gf-color-red,
.gf-color-red.gf-shape-heart:before,
.gf-color-red.gf-shape-heart:after {
    background-color: #fea3aa;
}

.gf-color-orange,
.gf-color-orange.gf-shape-heart:before,
.gf-color-orange.gf-shape-heart:after {
    background-color: #f8b88b;
}

.gf-color-yellow,
.gf-color-yellow.gf-shape-heart:before,
.gf-color-yellow.gf-shape-heart:after {
    background-color: #faf884;
}

.gf-color-green,
.gf-color-green.gf-shape-heart:before,
.gf-color-green.gf-shape-heart:after {
    background-color: #baed91;
}

.gf-color-blue,
.gf-color-blue.gf-shape-heart:before,
.gf-color-blue.gf-shape-heart:after {
    background-color: #b2cefe;
}

.gf-color-purple,
.gf-color-purple.gf-shape-heart:before,
.gf-color-purple.gf-shape-heart:after {
    background-color: #f2a2e8;
}

body {
    padding: 0px 10px 10px 10px;
    font-family: 'Helvetica', 'Arial', sans-serif;
}

    body a {
        font-family: 'Helvetica', 'Arial', sans-serif;
        color: black;
        text-decoration: none;
    }

.gf-table {
    margin: 10px 0px 0px 10px;
    font-family: 'Helvetica', 'Arial', sans-serif;
    white-space: nowrap;
}

.gf-row div {
    text-align: right;
}

.gf-header,
.gf-row {
    font-size: 0;
}

.gf-header {
    height: 175px;
}

    .gf-header div {
        transform: rotate(180deg);
        width: 20px;
        overflow: hidden;
        height: 170px !important;
        writing-mode: vertical-lr;
        text-orientation: mixed;
        padding-top: 5px !important;
    }

    .gf-header div,
    .gf-row div {
        display: inline-block;
        border: 1px solid rgba(211,211,211,.5);
        padding: 0px;
        font-size: 16px;
        height: 20px;
        vertical-align: top;
        border-collapse: collapse;
    }

.gf-row-name {
    vertical-align: top;
    width: 170px !important;
    overflow: hidden;
}

.gf-row-holder {
    width: 268px !important;
}

.gf-row-cm {
    width: 74px !important;
}

.gf-row-tree {
    width: 20px !important;
}

.gf-row div:not(:first-child) {
    width: 20px;
    height: 20px;
}

.gf-relation-inside-cluster-7 {
    background-color: rgba(241, 137, 175, 1);
}

.gf-relation-outside-top-cluster-7 {
    background: linear-gradient(to bottom, rgba(241, 137, 175, 1), 10%,rgba(241, 137, 175, 0));
}

.gf-relation-outside-bottom-cluster-7 {
    background: linear-gradient(to bottom, rgba(241, 137, 175, 0), 90%,rgba(241, 137, 175, 1));
    width: 20px !important;
}

.gf-highlight-cluster-7 {
    background: linear-gradient(to left, rgba(241, 137, 175, 0), 95%,rgba(241, 137, 175, 1));
}

.gf-relation-inside-cluster-9 {
    background-color: rgba(226, 0, 127, 1);
}

.gf-relation-outside-top-cluster-9 {
    background: linear-gradient(to bottom, rgba(226, 0, 127, 1), 10%,rgba(226, 0, 127, 0));
}

.gf-relation-outside-bottom-cluster-9 {
    background: linear-gradient(to bottom, rgba(226, 0, 127, 0), 90%,rgba(226, 0, 127, 1));
    width: 20px !important;
}

.gf-highlight-cluster-9 {
    background: linear-gradient(to left, rgba(226, 0, 127, 0), 95%,rgba(226, 0, 127, 1));
}


.gf-relation-inside-cluster-8 {
    background-color: rgba(95, 189, 71, 1);
}

.gf-relation-outside-top-cluster-8 {
    background: linear-gradient(to bottom, rgba(95, 189, 71, 1), 10%,rgba(95, 189, 71, 0));
}

.gf-relation-outside-bottom-cluster-8 {
    background: linear-gradient(to bottom, rgba(95, 189, 71, 0), 90%,rgba(95, 189, 71, 1));
    width: 20px !important;
}

.gf-highlight-cluster-8 {
    background: linear-gradient(to left, rgba(95, 189, 71, 0), 95%,rgba(95, 189, 71, 1));
}


.gf-relation-inside-cluster-10 {
    background-color: rgba(238, 156, 0, 1);
}

.gf-relation-outside-top-cluster-10 {
    background: linear-gradient(to bottom, rgba(238, 156, 0, 1), 10%,rgba(238, 156, 0, 0));
}

.gf-relation-outside-bottom-cluster-10 {
    background: linear-gradient(to bottom, rgba(238, 156, 0, 0), 90%,rgba(238, 156, 0, 1));
    width: 20px !important;
}

.gf-highlight-cluster-10 {
    background: linear-gradient(to left, rgba(238, 156, 0, 0), 95%,rgba(238, 156, 0, 1));
}


.gf-relation-inside-cluster-5 {
    background-color: rgba(204, 0, 0, 1);
}

.gf-relation-outside-top-cluster-5 {
    background: linear-gradient(to bottom, rgba(204, 0, 0, 1), 10%,rgba(204, 0, 0, 0));
}

.gf-relation-outside-bottom-cluster-5 {
    background: linear-gradient(to bottom, rgba(204, 0, 0, 0), 90%,rgba(204, 0, 0, 1));
    width: 20px !important;
}

.gf-highlight-cluster-5 {
    background: linear-gradient(to left, rgba(204, 0, 0, 0), 95%,rgba(204, 0, 0, 1));
}

.gf-relation-inside-cluster-4 {
    background-color: rgba(051, 102, 000, 1);
}

.gf-relation-outside-top-cluster-4 {
    background: linear-gradient(to bottom, rgba(051, 102, 000, 1), 10%,rgba(051, 102, 000, 0));
}

.gf-relation-outside-bottom-cluster-4 {
    background: linear-gradient(to bottom, rgba(051, 102, 000, 0), 90%,rgba(051, 102, 000, 1));
    width: 20px !important;
}

.gf-highlight-cluster-4 {
    background: linear-gradient(to left, rgba(051, 102, 000, 0), 95%,rgba(051, 102, 000, 1));
}

.gf-relation-inside-cluster-6 {
    background-color: rgba(0, 177, 174, 1);
}

.gf-relation-outside-top-cluster-6 {
    background: linear-gradient(to bottom, rgba(0, 177, 174, 1), 10%,rgba(0, 177, 174, 0));
}

.gf-relation-outside-bottom-cluster-6 {
    background: linear-gradient(to bottom, rgba(0, 177, 174, 0), 90%,rgba(0, 177, 174, 1));
    width: 20px !important;
}

.gf-highlight-cluster-6 {
    background: linear-gradient(to left, rgba(0, 177, 174, 0), 95%,rgba(0, 177, 174, 1));
}

.gf-relation-inside-cluster-2 {
    background-color: rgba(229, 87, 29, 1);
}

.gf-relation-outside-top-cluster-2 {
    background: linear-gradient(to bottom, rgba(229, 87, 29, 1), 10%,rgba(229, 87, 29, 0));
}

.gf-relation-outside-bottom-cluster-2 {
    background: linear-gradient(to bottom, rgba(229, 87, 29, 0), 90%,rgba(229, 87, 29, 1));
    width: 20px !important;
}

.gf-highlight-cluster-2 {
    background: linear-gradient(to left, rgba(229, 87, 29, 0), 95%,rgba(229, 87, 29, 1));
}

.gf-relation-inside-cluster-3 {
    background-color: rgba(53, 58, 144, 1);
}

.gf-relation-outside-top-cluster-3 {
    background: linear-gradient(to bottom, rgba(53, 58, 144, 1), 10%,rgba(53, 58, 144, 0));
}

.gf-relation-outside-bottom-cluster-3 {
    background: linear-gradient(to bottom, rgba(53, 58, 144, 0), 90%,rgba(53, 58, 144, 1));
    width: 20px !important;
}

.gf-highlight-cluster-3 {
    background: linear-gradient(to left, rgba(53, 58, 144, 0), 95%,rgba(53, 58, 144, 1));
}

.gf-relation-inside-cluster-1 {
    background-color: rgba(102, 0, 204, 1);
}

.gf-relation-outside-top-cluster-1 {
    background: linear-gradient(to bottom, rgba(102, 0, 204, 1), 10%,rgba(102, 0, 204, 0));
}

.gf-relation-outside-bottom-cluster-1 {
    background: linear-gradient(to bottom, rgba(102, 0, 204, 0), 90%,rgba(102, 0, 204, 1));
    width: 20px !important;
}

.gf-highlight-cluster-1 {
    background: linear-gradient(to left, rgba(102, 0, 204, 0), 95%,rgba(102, 0, 204, 1));
}

.gf-relation-outside {
    background-color: #E8E8E8;
}

.menu {
    z-index: 100000;
    width: 200px;
    box-shadow: 0 4px 5px 3px rgba(0, 0, 0, 0.2);
    background: white;
    position: absolute;
    display: none;
}

.menu-options {
    list-style: none;
    padding: 0;
    margin: 0;
}

.menu-option {
    font-weight: 500;
    font-size: 14px;
    padding: 10px 20px 10px 20px;
    cursor: pointer;
}

    .menu-option:hover {
        background: rgba(0, 0, 0, 0.2);
    }

@import 'https://fonts.googleapis.com/css?family=Prompt:400,700';

.modal {
    /* This way it could be display flex or grid or whatever also. */
    display: block;
    /* Probably need media queries here */
    width: 90%;
    max-width: 100%;
    height: 600px;
    max-height: 100%;
    position: fixed;
    z-index: 100;
    left: 50%;
    top: 50%;
    /* Use this for centering if unknown width/height */
    transform: translate(-50%, -50%);
    /* If known, negative margins are probably better (less chance of blurry text). */
    /* margin: -200px 0 0 -200px; */
    background: white;
    box-shadow: 0 0 60px 10px rgba(0, 0, 0, 0.9);
}

.closed {
    display: none;
}

.modal-overlay {
    position: fixed;
    top: 0;
    left: 0;
    width: 100%;
    height: 100%;
    z-index: 50;
    background: rgba(0, 0, 0, 0.6);
}

.modal-guts {
    position: absolute;
    top: 0;
    left: 0;
    width: calc(100% - 40px);
    height: calc(100% - 40px);
    overflow: auto;
    padding: 20px 20px 20px 20px;
}

.modal .close-button {
    position: absolute;
    /* don't need to go crazy with z-index here, just sits over .modal-guts */
    z-index: 1;
    top: 10px;
    /* needs to look OK with or without scrollbar */
    right: 20px;
    border: 0;
    padding: 5px 10px;
    font-size: 1.3rem;
}

.open-button {
    border: 0;
    position: absolute;
    top: 50%;
    left: 50%;
    transform: translate(-50%, -50%);
    background: lightgreen;
    color: white;
    padding: 10px 20px;
    border-radius: 10px;
    font-size: 21px;
}

.modal-guts table {
    width: 100%;
}

.gf-self {
    background-color: #000000;
    color:#ffffff;
}

.gf-superborder-top {
    border-top: solid 1px #C0C0C0 !important;
    z-index: 5;
}

.gf-superborder-bottom {
    border-bottom: solid 1px #C0C0C0 !important;
    z-index: 5;
}

.gf-superborder-left {
    border-left: solid 1px #C0C0C0 !important;
    z-index: 5;
}

.gf-superborder-right {
    border-right: solid 1px #C0C0C0 !important;
    z-index: 5;
}

.gf-border-top {
    border-top: solid 1px #000000 !important;
    z-index: 10;
}

.gf-border-bottom {
    border-bottom: solid 1px #000000 !important;
    z-index: 10;
}

.gf-border-left {
    border-left: solid 1px #000000 !important;
    z-index: 10;
}

.gf-border-right {
    border-right: solid 1px #000000 !important;
    z-index: 10;
}

.gf-tree-private {
    text-decoration: line-through;
    text-decoration-color: red;
}
</style>
<style>
	.chromo-modal-guts {
		position: absolute;
		top: 0;
		left: 0;
		width: calc(100% - 40px);
		height: calc(100% - 40px);
		overflow: auto;
		padding: 20px 20px 20px 20px;
	}

    .chromosome-group {
        vertical-align: top;
        margin-top: 10px;
    }

    .chromosome-inner {
        /*display: inline-flex;*/
        height: 10px;
        margin-top: 1px;
        background-color: #e2e7f8;
        position:relative;
    }

    .chromosome-group .number {
        float: left;
        /*display: inline-flex;*/
        height: 20px;
        width: 25px;
        margin: 5px 0px 5px 0px;
        padding-left: 5px;
        font-family: Gotham, 'Helvetica Neue', Helvetica, Arial, 'sans-serif';
        line-height: 10px;
        text-align: center;
        vertical-align: super;
    }

    .chromosome-group .chromosome {
        float: left;
        width: calc(100% - 25px);
        height: 10px;
        line-height: 10px;
        background: #eee;
        background-image: background: -webkit-linear-gradient(bottom, rgba(255,255,255,1) 0%, rgba(246,246,246,1) 3%, rgba(237,237,237,1) 100%);
        background-image: background: -o-linear-gradient(bottom, rgba(255,255,255,1) 0%, rgba(246,246,246,1) 3%, rgba(237,237,237,1) 100%);
        background-image: background: linear-gradient(to top, rgba(255,255,255,1) 0%, rgba(246,246,246,1) 3%, rgba(237,237,237,1) 100%);
    }

	.chromosome-group .chromosome .gene {
		height: 10px;
		/*background: #FFA500;*/
		position:absolute;
		left:0;
	}
	.soft-border {
		float:left;
		width:33%;
		vertical-align:top;
		overflow:hidden;
		height: 1em;
	}
</style>
";

        /// <summary>
        /// UpdateStatus raises this at each stage with a processed count, a total and a short
        /// message. The totals differ by stage and can be zero, so handlers should not divide by
        /// them without a check.
        /// </summary>
        public event EventHandler<ProgressEventArgs> ProgressChanged;
        /// <summary>
        /// Reads back the settings of each file in Folder named clm3d*.html by pulling name/content
        /// pairs out of its meta tags. With a KitID argument, only files whose KitID meta matches
        /// it, ignoring case, are returned; an empty argument returns them all. The folder is
        /// listed outside any try, so a missing folder throws to the caller.
        /// </summary>
        public static List<MetaData> FromFolder(string Folder, string KitID = "")
        {
            List<MetaData> ret = new List<MetaData>();

            DirectoryInfo directoryInfo = new DirectoryInfo(Folder);
            FileInfo[] files = directoryInfo.GetFiles("clm3d*.html");
            foreach (FileInfo myfile in files)
            {
                MetaData myMeta = new MetaData();
                myMeta.FileName = myfile.Name;
                myMeta.FullFilePath = myfile.FullName;
                using (StreamReader reader = new StreamReader(myfile.FullName))
                {
                    string html = reader.ReadToEnd();
                    // The lazy groups need at least one character, so a meta tag with empty
                    // content is not matched, for example an empty tag list, and that field keeps
                    // its MetaData default. The charset tag has no name attribute, so it is
                    // skipped.
                    Regex regex = new Regex(@"<meta\s?name='(.+?)'\s?content='(.+?)'\s?>", RegexOptions.IgnoreCase);
                    foreach (Match match in regex.Matches(html))
                    {
                        // Any tag the regex matches sets this, including names such as Name that
                        // the switch below ignores.
                        myMeta.MetaExists = true;
                        switch (match.Groups[1].Value)
                        {
                            case "KitID":
                                myMeta.KitID = match.Groups[2].Value;
                                break;
                            case "HightlightMidline":
                                // TryParse writes its out value even when it fails. An unreadable
                                // value therefore sets the field to false, to zero or to the
                                // enum's zero value, instead of keeping the MetaData default.
                                bool.TryParse(match.Groups[2].Value, out myMeta.HightlightMidline);
                                break;
                            case "SortBy":
                                Enum.TryParse(match.Groups[2].Value, out myMeta.SortBy);
                                break;
                            case "Threshold":
                                Enum.TryParse(match.Groups[2].Value, out myMeta.Threshold);
                                break;
                            case "ClusterSort":
                                Enum.TryParse(match.Groups[2].Value, out myMeta.ClusterSort);
                                break;
                            case "TagWeight":
                                Enum.TryParse(match.Groups[2].Value, out myMeta.TagWeight);
                                break;
                            case "IncludeOrphans":
                                bool.TryParse(match.Groups[2].Value, out myMeta.IncludeOrphans);
                                break;
                            case "mincM":
                                int.TryParse(match.Groups[2].Value, out myMeta.mincM);
                                break;
                            case "maxcM":
                                int.TryParse(match.Groups[2].Value, out myMeta.maxcM);
                                break;
                            case "IncludeTags":
                                // WriteData joined the tags with commas. RemoveEmptyEntries drops
                                // the blanks that doubled or trailing commas would leave.
                                foreach (string item in match.Groups[2].Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    myMeta.IncludeTags.Add(item);
                                }
                                break;
                            case "ExcludeTags":
                                foreach (string item in match.Groups[2].Value.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                                {
                                    myMeta.ExcludeTags.Add(item);
                                }
                                break;
                        }
                    }
                    // The kit ID filter runs after the whole file has been parsed. A file whose
                    // KitID meta was never found is compared using the default KitID of MetaData.
                    if (string.IsNullOrEmpty(KitID) || KitID.ToUpper() == myMeta.KitID.ToUpper())
                        ret.Add(myMeta);
                }
            }

            return ret;
        }

        /// <summary>
        /// initialize the lists of stuff
        /// </summary>
        public ClusterTool()
        {
            // Only ICWs, Matches and Clusters are created here. FindClusters builds TagICWs, and
            // Ancestors and Chromos are left for the caller to assign.
            ICWs = new List<CL_ICW>();
            Matches = new Dictionary<string, CL_Match>();
            Clusters = new List<List<string>>();
        }

        /// <summary>
        /// Loads a match CSV into a new Matches dictionary. It returns an empty string on success
        /// or a message naming the problem. The first row is the header, and column names are
        /// looked up exactly, so letter case must match the names tested for the chosen company.
        /// Only rows whose shared cM lies between Options.mincM and Options.maxcM, both ends
        /// included, are kept, so Options must be set before the call.
        /// </summary>
        public string ReadMatches(String filename, String company = "Ancestry")
        {
            Matches = new Dictionary<String, CL_Match>();
            try
            {
                using (StreamReader reader = new StreamReader(filename))
                {
                    CsvParser parser = new CsvParser(reader);
                    string[] nextLine = null;

                    nextLine = parser.Read() as string[];
                    Dictionary<string, int> headers = new Dictionary<string, int>();
                    // If a header name appears twice, Add throws. An empty file leaves nextLine
                    // null and Count throws. Both cases fall to the outer catch and return the
                    // could-not-open message, not a column message.
                    for (int i = 0; i < nextLine.Count(); i++)
                        headers.Add(nextLine.GetValue(i).ToString(), i);
                    // The default layout also needs tree, privacy, link and admin columns. The
                    // other three layouts need only a cM column, an ID and a name. A company
                    // string matched by no case passes this check, but no rows are added below, so
                    // Matches stays empty.
                    switch (company)
                    {
                        case "Ancestry":
                            if (!headers.ContainsKey("sharedCM"))
                            {
                                return "Can not find required Match column: sharedCM.";
                            }
                            if (!headers.ContainsKey("matchid"))
                            {
                                return "Can not find required Match column: matchid.";
                            }
                            if (!headers.ContainsKey("name"))
                            {
                                return "Can not find required Match column: name.";
                            }
                            if (!headers.ContainsKey("treeurl"))
                            {
                                return "Can not find required Match column: treeurl.";
                            }
                            if (!headers.ContainsKey("private"))
                            {
                                return "Can not find required Match column: private.";
                            }
                            if (!headers.ContainsKey("matchurl"))
                            {
                                return "Can not find required Match column: matchurl.";
                            }
                            if (!headers.ContainsKey("admin"))
                            {
                                return "Can not find required Match column: admin.";
                            }
                            break;
                        case "FTDNA":
                            if (!headers.ContainsKey("Shared_cM"))
                            {
                                return "Can not find required Match column: Shared_cM.";
                            }
                            if (!headers.ContainsKey("ResultID2"))
                            {
                                return "Can not find required Match column: ResultID2.";
                            }
                            if (!headers.ContainsKey("Name"))
                            {
                                return "Can not find required Match column: Name.";
                            }
                            break;
                        case "Gedmatch":
                        case "Genesis":
                            if (!headers.ContainsKey("Shared_cM"))
                            {
                                return "Can not find required Match column: Shared_cM.";
                            }
                            if (!headers.ContainsKey("ResultID2"))
                            {
                                return "Can not find required Match column: ResultID2.";
                            }
                            if (!headers.ContainsKey("Name"))
                            {
                                return "Can not find required Match column: Name.";
                            }
                            break;
                    }
                    // Moves from the header row to the first data row.
                    if (nextLine != null)
                        nextLine = parser.Read() as string[];

                    while (nextLine != null)
                    {
                        // Each row is handled on its own. If decimal.Parse cannot read the cM
                        // text, a row is too short, or a match ID repeats, that row throws inside
                        // this try and is skipped; the rest of the file is still read.
                        try
                        {
                            decimal sharedcM = 0;
                            switch (company)
                            {
                                case "Ancestry":
                                    sharedcM = decimal.Parse(nextLine.GetValue(headers["sharedCM"]).ToString());
                                    // Example: with mincM 20 and maxcM 400, a row with 20.0 or
                                    // 400.0 cM is kept, and rows with 19.9 or 400.1 are not.
                                    if (sharedcM >= Options.mincM && sharedcM <= Options.maxcM)
                                        Matches.Add(nextLine.GetValue(headers["matchid"]).ToString()
                                            , new CL_Match()
                                            {
                                                MatchID = nextLine.GetValue(headers["matchid"]).ToString()
                                            ,
                                                SharedCM = sharedcM
                                            ,
                                                Name = nextLine.GetValue(headers["name"]).ToString()
                                            ,
                                                TreeURL = nextLine.GetValue(headers["treeurl"]).ToString()
                                            ,
                                                TreePrivate = nextLine.GetValue(headers["private"]).ToString()
                                            ,
                                                MatchURL = nextLine.GetValue(headers["matchurl"]).ToString()
                                            ,
                                                Admin = nextLine.GetValue(headers["admin"]).ToString()
                                            });
                                    break;
                                case "FTDNA":
                                    sharedcM = decimal.Parse(nextLine.GetValue(headers["Shared_cM"]).ToString());
                                    if (sharedcM >= Options.mincM && sharedcM <= Options.maxcM)
                                        Matches.Add(nextLine.GetValue(headers["ResultID2"]).ToString()
                                            , new CL_Match()
                                            {
                                                MatchID = nextLine.GetValue(headers["ResultID2"]).ToString()
                                            ,
                                                SharedCM = sharedcM
                                            ,
                                                Name = nextLine.GetValue(headers["Name"]).ToString()
                                            });
                                    break;
                                case "Gedmatch":
                                case "Genesis":
                                    sharedcM = decimal.Parse(nextLine.GetValue(headers["Shared_cM"]).ToString());
                                    if (sharedcM >= Options.mincM && sharedcM <= Options.maxcM)
                                        Matches.Add(nextLine.GetValue(headers["ResultID2"]).ToString()
                                            , new CL_Match()
                                            {
                                                MatchID = nextLine.GetValue(headers["ResultID2"]).ToString()
                                            ,
                                                SharedCM = sharedcM
                                            ,
                                                Name = nextLine.GetValue(headers["Name"]).ToString()
                                            });
                                    break;
                            }
                        }
                        catch
                        {
                            // suppress anything that doesnt pass here
                        }

                        nextLine = parser.Read() as string[];
                    }
                }
            }
            catch (Exception)
            {
                // Failures outside the per-row try all return this same message, whatever the
                // cause: a locked file, a repeated header or an empty file.
                return "Unable to open Match file, is it open in another program?";
            }

            return "";
        }

        /// <summary>
        /// Loads shared-match pairs from a CSV into a new ICWs list and returns "" or a message, in
        /// the same way as ReadMatches. A pair is kept only when both of its IDs are keys in
        /// Matches, so ReadMatches must run first. Pairs that name a match outside the range, or
        /// one never loaded, are dropped without any message.
        /// </summary>
        public string ReadICWs(String filename, String company = "Ancestry")
        {
            ICWs = new List<CL_ICW>();
            try
            {
                using (StreamReader reader = new StreamReader(filename))
                {
                    CsvParser parser = new CsvParser(reader);
                    string[] nextLine = null;

                    nextLine = parser.Read() as string[];
                    Dictionary<string, int> headers = new Dictionary<string, int>();
                    for (int i = 0; i < nextLine.Count(); i++)
                        headers.Add(nextLine.GetValue(i).ToString(), i);
                    switch (company)
                    {
                        case "Ancestry":
                            if (!headers.ContainsKey("icwid"))
                            {
                                return "Can not find required ICW column: icwid.";
                            }
                            if (!headers.ContainsKey("matchid"))
                            {
                                return "Can not find required ICW column: matchid.";
                            }
                            break;
                        case "FTDNA":
                            if (!headers.ContainsKey("Profile_KitID"))
                            {
                                return "Can not find required ICW column: Profile_KitID.";
                            }
                            if (!headers.ContainsKey("Match_KitID"))
                            {
                                return "Can not find required ICW column: Match_KitID.";
                            }
                            break;
                        case "Gedmatch":
                        case "Genesis":
                            if (!headers.ContainsKey("Profile_KitID"))
                            {
                                return "Can not find required ICW column: Profile_KitID.";
                            }
                            if (!headers.ContainsKey("Match_KitID"))
                            {
                                return "Can not find required ICW column: Match_KitID.";
                            }
                            break;
                    }

                    if (nextLine != null)
                        nextLine = parser.Read() as string[];
                    while (nextLine != null)
                    {
                        // m1id becomes the pair's MatchID and m2id its ICWID. In the default
                        // layout the icwid column is the shared match; in the other layouts
                        // Match_KitID is.
                        string m1id = "", m2id = "";
                        switch (company)
                        {
                            case "Ancestry":
                                m1id = nextLine.GetValue(headers["matchid"]).ToString();
                                m2id = nextLine.GetValue(headers["icwid"]).ToString();
                                break;
                            case "FTDNA":
                                m1id = nextLine.GetValue(headers["Profile_KitID"]).ToString();
                                m2id = nextLine.GetValue(headers["Match_KitID"]).ToString();
                                break;
                            case "Gedmatch":
                            case "Genesis":
                                m1id = nextLine.GetValue(headers["Profile_KitID"]).ToString();
                                m2id = nextLine.GetValue(headers["Match_KitID"]).ToString();
                                break;
                            // A company string matched by no case throws here on the first data
                            // row. The outer catch turns that into the could-not-open message. A
                            // file with no data rows returns success.
                            default:
                                throw new Exception("No Company");
                        }

                        // Both IDs must be loaded. The cM range is tested again, so entries put
                        // into the public Matches dictionary some other way are held to the same
                        // limits.
                        if (Matches.ContainsKey(m1id) && Matches.ContainsKey(m2id))
                        {
                            CL_Match m1 = Matches[m1id];
                            CL_Match m2 = Matches[m2id];

                            if (m1 != null)
                            {
                                if (m1.SharedCM >= Options.mincM && m1.SharedCM <= Options.maxcM)
                                {
                                    if (m2 != null)
                                    {
                                        if (m2.SharedCM >= Options.mincM && m2.SharedCM <= Options.maxcM)
                                        {
                                            ICWs.Add(new CL_ICW() { MatchID = m1id, ICWID = m2id });
                                        }
                                    }
                                }
                            }
                        }
                        nextLine = parser.Read() as string[];
                    }
                }
            }
            catch
            {
                return "Unable to open ICW file, is it open in another program?";
            }
            return "";
        }

        /// <summary>
        /// Returns the highest shared cM among the cluster's members; the cM sorts order clusters
        /// by this value. Max throws on an empty sequence, so each cluster needs at least one
        /// member still in Matches.
        /// </summary>
        private decimal MaxcM(List<string> cluster)
        {
            return Matches.Where(x => cluster.Contains(x.Key)).Max(x => x.Value.SharedCM);
        }


        /// <summary>
        /// Prepares the data just before clustering. It drops matches that never appear as an ICWID
        /// and matches removed by tag filters, removes duplicate pairs, trims ancestor dates to a
        /// year and drops chromosome rows whose kit is gone. Pairs that name a removed match stay
        /// in ICWs. Scoring counts only partners that are still unclustered keys of Matches, so
        /// those pairs add to no score.
        /// </summary>
        private void PareMatches()
        {
            // remove any match that does not have an ICW
            List<string> dropKeys = Matches.Where(x => ICWs.Where(i => i.ICWID == x.Key).Count() == 0).Select(x => x.Key).ToList();

            // de-dupe any dupe ICWs  (quick dupe method via group)
            ICWs = ICWs.GroupBy(p => new { p.ICWID, p.MatchID })
               .Select(x => x.First()).ToList();

            // Include tags
            if (Options.IncludeTags != null && Options.IncludeTags.Count > 0)
            {
                // Include tags work as a whitelist: a match survives only if at least one listed
                // tag names it. A listed tag missing from TagKits adds nobody. If none of the
                // listed tags exist, every match ends up in the drop list.
                List<string> includedKits = new List<string>();
                foreach (String s in Options.IncludeTags)
                {
                    if (TagKits.ContainsKey(s))
                    {
                        foreach (String m in TagKits[s])
                        {
                            if (!includedKits.Contains(m))
                                includedKits.Add(m);
                        }
                    }
                }
                foreach (String k in Matches.Keys)
                {
                    if (!dropKeys.Contains(k) && !includedKits.Contains(k))
                        dropKeys.Add(k);
                }
            }

            // Exclude tags
            if (Options.ExcludeTags != null && Options.ExcludeTags.Count > 0)
                foreach (String s in Options.ExcludeTags)
                {
                    // Exclusion wins over inclusion. Each kit under an excluded tag is added to
                    // the drop list whether or not an include tag kept it.
                    if (TagKits.ContainsKey(s))
                        foreach (String m in TagKits[s])
                        {
                            if (!dropKeys.Contains(m))
                                dropKeys.Add(m);
                        }
                }

            // now remove the dead matches
            foreach (String k in dropKeys)
            {
                // The drop list can name kits that were tagged but never loaded. Dictionary.Remove
                // just returns false for a key it does not hold.
                try
                {
                    Matches.Remove(k);
                }
                catch (Exception)
                {
                }
            }

            // correct for bad age entries
            if (Ancestors != null)
            {
                // A date is reduced to its year when its last four characters parse as a number,
                // so "12 MAR 1850" becomes "1850". Other dates, such as "ABT 185?", are only
                // upper-cased. Values shorter than four characters are left as they are.
                for (int x = 0; x < Ancestors.Count; x++)
                {
                    if (Ancestors[x].BirthDate != null && Ancestors[x].BirthDate.Length >= 4)
                    {
                        int year = 0;
                        // int.TryParse accepts a leading space or sign, so a date ending in " 850"
                        // becomes "850".
                        if (int.TryParse(Ancestors[x].BirthDate.Substring(Ancestors[x].BirthDate.Length - 4, 4), out year))
                        {
                            Ancestors[x].BirthDate = year.ToString();
                        }
                        Ancestors[x].BirthDate = Ancestors[x].BirthDate.ToUpper();
                    }

                    if (Ancestors[x].DeathDate != null && Ancestors[x].DeathDate.Length >= 4)
                    {
                        int year = 0;
                        if (int.TryParse(Ancestors[x].DeathDate.Substring(Ancestors[x].DeathDate.Length - 4, 4), out year))
                        {
                            Ancestors[x].DeathDate = year.ToString();
                        }
                        Ancestors[x].DeathDate = Ancestors[x].DeathDate.ToUpper();
                    }
                }
            }
            if (Chromos != null && Chromos.Count > 0)
            {
                try
                {
                    // Keeps the chromosome rows whose KitID is still a match key. A row with a
                    // null KitID makes ContainsKey throw, and the catch then leaves the whole list
                    // unfiltered.
                    Chromos = Chromos.Where(x => Matches.ContainsKey(x.KitID)).ToList();
                }
                catch
                { }
            }
        }


        /// <summary>
        /// Finds the next cluster among the matches not yet in any list of ClusterList by
        /// repeatedly discarding the weakest one. Each match in the pool scores one plus its shared
        /// matches inside the pool. While the lowest score minus one is below (pool size - 1) times
        /// the threshold weight, that match leaves and its partners lose a point. The matches left
        /// over are returned, highest score first and then highest shared cM; null is returned when
        /// no match has a score.
        /// </summary>
        private List<string> FindhighestClusters(List<List<String>> ClusterList, Boolean allowPartial = false)
        {
            Dictionary<string, int> HighestScore = new Dictionary<string, int>();
            List<String> localClusterList = new List<string>();

            foreach (KeyValuePair<string, CL_Match> me in Matches)
            { // we have the match   
                bool inCluster = false;
                foreach (List<string> x in ClusterList)
                {
                    if (x.Contains(me.Key))
                        inCluster = true;
                }
                if (!inCluster)
                    localClusterList.Add(me.Key);
            }

            // Reports how many matches already sit in clusters, out of all current matches.
            UpdateStatus(Matches.Count - localClusterList.Count, Matches.Count, "Matches Clustered");

            List<string> SmallestCluster = new List<string>();
            bool FoundCluster = true;
            // Holds one score per match in the pool. It is a double so that ClusterWeight can take
            // off half points.
            Dictionary<String, double> ClusteredIn = new Dictionary<string, double>();
            List<String> TagWeightedIn = new List<string>();
            // Under ClusterFull the largest tag seeds the cluster. Its members start with a score
            // equal to the number of unclustered matches, above what a match scored on shared
            // matches alone reaches, and the others are scored only on shared matches with those
            // members. The tag is removed from TagKits, so each later call seeds from the next
            // largest tag and clustering uses TagKits up. Only tagged kits still among the
            // unclustered matches are seeded; kits out of range, pared away or placed in an
            // earlier cluster are not.
            if (Options.TagWeight == TagWeightOption.ClusterFull && TagKits.Count > 0)
            {
                // OrderByDescending is stable, so among tags of equal size the first one in
                // TagKits' enumeration order seeds the cluster.
                KeyValuePair<string, List<string>> BiggestCluster = TagKits.OrderByDescending(x => x.Value.Count).First();
                foreach (String s in BiggestCluster.Value.Where(x => localClusterList.Contains(x)))
                {
                    ClusteredIn.Add(s, localClusterList.Count);
                    TagWeightedIn.Add(s);
                }
                TagKits.Remove(BiggestCluster.Key);
            }
            // Tag-seeded kits already have their scores, so only the remaining pool members are
            // scored here.
            foreach (String me in localClusterList.Where(x => !TagWeightedIn.Contains(x)))
            {
                if (!SmallestCluster.Contains(me))
                {
                    // Trying to not repeatedly tally the same one
                    switch (Options.TagWeight)
                    {
                        case TagWeightOption.None:
                        case TagWeightOption.SuperCluster:
                            // Example: a match that is the ICWID of three pairs whose MatchIDs are
                            // still unclustered scores 4.
                            ClusteredIn.Add(me, ICWs.Where(x => x.ICWID == me && localClusterList.Contains(x.MatchID)).Count() + 1);
                            break;
                        case TagWeightOption.ClusterWeight:
                            int lScore = ICWs.Where(x => x.ICWID == me && localClusterList.Contains(x.MatchID)).Count();
                            // tScore counts tag pairs that name this match as ICWID, but only if
                            // it has at least one real shared match in the pool. Integer division
                            // halves the count, so five tag pairs add 2 and one tag pair adds
                            // nothing.
                            int tScore = TagICWs.Where(x => x.ICWID == me && localClusterList.Contains(x.MatchID) && ICWs.Where(z => z.ICWID == me && localClusterList.Contains(z.MatchID)).Count() > 0).Count() / 2;
                            lScore += tScore;
                            ClusteredIn.Add(me, lScore + 1);
                            break;
                        case TagWeightOption.ClusterFull:
                            // When no seed was placed, because no tag remains or none of its kits
                            // is still unclustered, scoring falls back to the plain shared-match
                            // count.
                            if (TagWeightedIn.Count == 0)
                                ClusteredIn.Add(me, ICWs.Where(x => x.ICWID == me && localClusterList.Contains(x.MatchID)).Count() + 1);
                            else
                                ClusteredIn.Add(me, ICWs.Where(x => x.ICWID == me && localClusterList.Contains(x.MatchID) && TagWeightedIn.Contains(x.MatchID)).Count() + 1);
                            break;
                    }
                }
            }
            while (FoundCluster)
            {
                FoundCluster = false;
                // A null return tells FindClusters to stop looking for clusters.
                if (ClusteredIn.Count == 0) // this happens with "drop" records that don't connect
                    return null;
                String firstKey = ClusteredIn.OrderBy(x => x.Value).First().Key;
                // Example with Standard weight 0.5 and a pool of 9: the bar is 8 × 0.5 = 4, so a
                // match scoring 3 leaves (3 - 1 = 2 < 4) and one scoring 5 stays. The bar is
                // worked out again from the shrinking pool on each pass, so it drops as members
                // leave.
                if ((ClusteredIn[firstKey] - 1) < ((localClusterList.Count - 1) * ThresholdWeight(Options.Threshold)))
                {
                    FoundCluster = true;
                    SmallestCluster.Add(firstKey);
                    ClusteredIn.Remove(firstKey);
                    // Each pair that names the removed match as MatchID takes one point off its
                    // ICWID partner, the direction the scores above were counted in, so partners
                    // lose credit for a link that has left the group.
                    foreach (DatabaseCore.CL_ICW entry in ICWs.Where(x => x.MatchID == firstKey))
                    {
                        if (ClusteredIn.ContainsKey(entry.ICWID))
                        {
                            ClusteredIn[entry.ICWID] = ClusteredIn[entry.ICWID] - 1;
                        }
                    }
                    // ClusterWeight also takes half a point per tag pair, here from the MatchID
                    // side of pairs that name the removed match as ICWID. TagICWs holds both
                    // directions of every tag pair, so this reaches each tag partner.
                    if (Options.TagWeight == TagWeightOption.ClusterWeight)
                    {
                        foreach (CL_ICW entry in TagICWs.Where(x => x.ICWID == firstKey))
                        {
                            if (ClusteredIn.ContainsKey(entry.MatchID))
                            {
                                ClusteredIn[entry.MatchID] = ClusteredIn[entry.MatchID] - .5;
                            }
                        }
                    }
                    // Shrinking the pool lowers the bar for the next pass. Scores are not counted
                    // again; they change only through the decrements above.
                    localClusterList.Remove(firstKey);
                    // With one match left, the loop stops and that match is returned by itself,
                    // because ClusteredIn and the pool hold the same IDs. FindClusters takes a
                    // one-member result as the signal to make every remaining match its own
                    // cluster.
                    if (localClusterList.Count == 1)
                        return ClusteredIn.OrderByDescending(x => x.Value).ThenByDescending(x => Matches.Where(z => z.Key == x.Key).First().Value.SharedCM).Select(x => x.Key).ToList();
                }
            }
            // Reached when the lowest score meets the bar, so every match returned meets it. Ties
            // in score are broken by shared cM, largest first.
            return ClusteredIn.OrderByDescending(x => x.Value).ThenByDescending(x => Matches.Where(z => z.Key == x.Key).First().Value.SharedCM).Select(x => x.Key).ToList();
        }

        /// <summary>
        /// Raises ProgressChanged only when a handler is attached. Handlers run on the calling
        /// thread inside the work loops, so a slow handler slows clustering and writing.
        /// </summary>
        private void UpdateStatus(int processed, int total, string message)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new ProgressEventArgs() { Processed = processed, Total = total, Substatus = message });
            }
        }

        /// <summary>
        /// Writes the clusters found by FindClusters to three files in Folder that share one base
        /// name: a workbook with Chart, Data and Ancestors sheets, an HTML chart and a CSV. Matches
        /// are laid out cluster by cluster, and each gets one chart row and one column. MatchKeys,
        /// ClusterNumbers, SuperClusterNumbers and ColorList hold values per position, and later
        /// loops read them by the same index. outfile receives the HTML path.
        /// </summary>
        public void WriteData(string Name, string Folder, out string outfile)
        {
            ExportDir = Folder;
            // Spaces and slashes in Name become underscores. The name also carries a time stamp
            // and the cM range, so mincM 20 and maxcM 400 make it end in "_20_400.xlsx".
            String filename = Path.Combine(Folder, "clm3d_" + Name.Replace(" ", "_").Replace("\\", "_").Replace("/", "_") + DateTime.Now.ToString("_yyyyMMddhh24mm_") + Options.mincM.ToString() + "_" + Options.maxcM.ToString() + ".xlsx");

            // The HTML and CSV names are made by swapping the extension, so all three files share
            // the same base name.
            String htmlfilename = filename.Replace(".xlsx", ".html");
            String csvfilename = filename.Replace(".xlsx", "_clusters.csv");

            using (StreamWriter writer = new StreamWriter(htmlfilename))
            {
                foreach (KeyValuePair<string, CL_Match> m in Matches)
                {
                    // AdminName is built for every match before writing, because the chart, the
                    // CSV and the ancestor lists all read it.
                    m.Value.BuildAdminName();
                }

                UpdateStatus(0, Clusters.Count, "Clusters Ordered");

                String srow = "";
                using (ExcelPackage pck = new ExcelPackage())
                {
                    // With this set, EPPlus numbers worksheets from 1. Cell addresses start at 1
                    // either way.
                    pck.Compatibility.IsWorksheets1Based = true;
                    // Create the worksheets
                    ExcelWorksheet ws = pck.Workbook.Worksheets.Add("Chart");
                    ExcelWorksheet dwsMaster = pck.Workbook.Worksheets.Add("Data");
                    ExcelWorksheet dwsAncestors = pck.Workbook.Worksheets.Add("Ancestors");

                    // rownum is the chart row for the next match, and its column is rownum + 1,
                    // because column 1 holds the cluster number and column 2 the name. So the
                    // match at MatchKeys index x sits in row x + 2 and column x + 3, and the
                    // painting loop below relies on this.
                    int rownum = 2;

                    List<String> MatchKeys = new List<string>();

                    List<int> ClusterNumbers = new List<int>();
                    List<int> SuperClusterNumbers = new List<int>();
                    List<System.Drawing.Color> ColorList = new List<System.Drawing.Color>();
                    Color oColor = System.Drawing.Color.FromArgb(169, 169, 169); // outside cluster
                    int currRow = 1;
                    int ClusterNumber = 0;

                    List<String> WrittenMatchIDs = new List<string>();

                    // sort the clusters
                    IEnumerable<List<string>> sortedClusterList = null;

                    // Each sort also writes the Data sheet header. The two multi sorts add a
                    // Supercluster column at 3 and move the rest one column right, and the row
                    // writers below follow the same layout.
                    switch (Options.ClusterSort)
                    {
                        case ClusterSortOption.BySize:
                            // For equal sizes the order from FindClusters is kept, because
                            // OrderByDescending is stable.
                            sortedClusterList = Clusters.OrderByDescending(x => x.Count);
                            dwsMaster.Cells[1, 2].Value = "Cluster";
                            dwsMaster.Cells[1, 3].Value = "Name";
                            dwsMaster.Cells[1, 4].Value = "Admin";
                            dwsMaster.Cells[1, 5].Value = "cM";
                            dwsMaster.Cells[1, 6].Value = "Match URL";
                            dwsMaster.Cells[1, 7].Value = "Tree URL";
                            dwsMaster.Cells[1, 9].Value = "Notes";
                            break;
                        case ClusterSortOption.BycM:
                            sortedClusterList = Clusters.OrderByDescending(x => MaxcM(x));
                            dwsMaster.Cells[1, 2].Value = "Cluster";
                            dwsMaster.Cells[1, 3].Value = "Name";
                            dwsMaster.Cells[1, 4].Value = "Admin";
                            dwsMaster.Cells[1, 5].Value = "cM";
                            dwsMaster.Cells[1, 6].Value = "Match URL";
                            dwsMaster.Cells[1, 7].Value = "Tree URL";
                            dwsMaster.Cells[1, 9].Value = "Notes";
                            break;
                        case ClusterSortOption.BySizeMulti:
                        case ClusterSortOption.BycMMulti:
                            dwsMaster.Cells[1, 2].Value = "Cluster";
                            dwsMaster.Cells[1, 3].Value = "Supercluster";
                            dwsMaster.Cells[1, 4].Value = "Name";
                            dwsMaster.Cells[1, 5].Value = "Admin";
                            dwsMaster.Cells[1, 6].Value = "cM";
                            dwsMaster.Cells[1, 7].Value = "Match URL";
                            dwsMaster.Cells[1, 8].Value = "Tree URL";
                            dwsMaster.Cells[1, 10].Value = "Notes";
                            IEnumerable<List<string>> workingClusterList;
                            if (Options.IncludeOrphans)
                                workingClusterList = Clusters;
                            else
                                workingClusterList = Clusters.Where(x => x.Count > 1);
                            // SortByInclusion fills SuperClusterNumbers with one entry per member,
                            // in the order the clusters come back, so entry i belongs to the i-th
                            // match written. The other sorts leave the list empty and the HTML and
                            // CSV then show supercluster 0.
                            sortedClusterList = SortByInclusion(workingClusterList, ref SuperClusterNumbers);
                            break;
                    }
                    // For the multi sorts this filter already ran before SortByInclusion. Running
                    // it again drops nothing, so the supercluster numbers still line up with the
                    // Data rows.
                    if (!Options.IncludeOrphans)
                        sortedClusterList = sortedClusterList.Where(x => x.Count > 1);
                    foreach (List<string> cluster in sortedClusterList)
                    {
                        // Paint the cluster
                        ClusterNumber = ClusterNumber + 1;
                        UpdateStatus(ClusterNumber, Clusters.Count, "Clusters Drawn");

                        // Example: cluster 3 takes entry 2, and cluster 10 takes entry 0 again,
                        // the same fill as cluster 1.
                        Color color = ExcelColorChoices[(ClusterNumber - 1) % 9];

                        // set the height and default column widths of the map
                        ws.Column(rownum + 1).Width = 3;
                        ws.Row(rownum - 1).Height = 12;

                        List<CL_Match> ClusterMember = new List<CL_Match>();

                        foreach (String me in cluster)
                        {
                            // Every ID in a cluster must still be a key in Matches at this point.
                            ClusterMember.Add(Matches[me]);
                        }
                        // Without the cM sort, members keep the order FindhighestClusters gave
                        // them, highest score first, with folded-in matches at the end.
                        if (Options.SortBy == SortOption.BycM)
                        {
                            ClusterMember = ClusterMember.OrderByDescending(x => x.SharedCM).ToList();
                        }

                        foreach (CL_Match me in ClusterMember)
                        {
                            // currRow starts at 1, so the first member lands on Data row 2 under
                            // the header. In the multi layout, currRow - 2 is the member's
                            // position in SuperClusterNumbers.
                            currRow++;

                            switch (Options.ClusterSort)
                            {
                                case ClusterSortOption.BySize:
                                case ClusterSortOption.BycM:
                                    dwsMaster.Cells[currRow, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    dwsMaster.Cells[currRow, 1].Style.Fill.BackgroundColor.SetColor(color);

                                    dwsMaster.Cells[currRow, 2].Value = ClusterNumber;
                                    dwsMaster.Cells[currRow, 3].Value = me.Name;
                                    dwsMaster.Cells[currRow, 4].Value = me.Admin;
                                    dwsMaster.Cells[currRow, 5].Value = Math.Round(me.SharedCM, 1);
                                    dwsMaster.Cells[currRow, 6].Value = me.MatchURL;
                                    dwsMaster.Cells[currRow, 7].Value = me.TreeURL;
                                    // TreePrivate holds the CSV text, so only the exact text
                                    // "True" marks a tree as private.
                                    dwsMaster.Cells[currRow, 8].Value = (me.TreePrivate == "True" ? "(Private Tree)" : " ");
                                    dwsMaster.Cells[currRow, 9].Value = me.Notes;
                                    break;
                                case ClusterSortOption.BySizeMulti:
                                case ClusterSortOption.BycMMulti:
                                    dwsMaster.Cells[currRow, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                    dwsMaster.Cells[currRow, 1].Style.Fill.BackgroundColor.SetColor(color);

                                    dwsMaster.Cells[currRow, 2].Value = ClusterNumber;
                                    dwsMaster.Cells[currRow, 3].Value = SuperClusterNumbers[currRow - 2];
                                    dwsMaster.Cells[currRow, 4].Value = me.Name;
                                    dwsMaster.Cells[currRow, 5].Value = me.Admin;
                                    dwsMaster.Cells[currRow, 6].Value = Math.Round(me.SharedCM, 1);
                                    dwsMaster.Cells[currRow, 7].Value = me.MatchURL;
                                    dwsMaster.Cells[currRow, 8].Value = me.TreeURL;
                                    dwsMaster.Cells[currRow, 9].Value = (me.TreePrivate == "True" ? "(Private Tree)" : " ");
                                    dwsMaster.Cells[currRow, 10].Value = me.Notes;
                                    break;
                            }


                            // estabilsh the table or map values
                            WrittenMatchIDs.Add(me.MatchID);

                            // WrittenMatchIDs, filled just above, lets the Data sheet list
                            // afterwards the matches left off the chart, marked as Dropped.
                            ws.Column(rownum + 1).Width = ws.Row(rownum).Height;
                            ws.Cells[rownum, 1].Value = ClusterNumber;
                            ws.Cells[rownum, 1].Style.Fill.PatternType = ExcelFillStyle.Solid;
                            ws.Cells[rownum, 1].Style.Fill.BackgroundColor.SetColor(color);
                            // Row 1 holds each match's name as a rotated column header, and column
                            // 2 holds the name with its cM, so the sheet reads as a square matrix.
                            ws.Cells[1, rownum + 1].Value = me.AdminName;
                            ws.Cells[rownum, 2].Value = me.AdminName + "(" + me.SharedCM.ToString("0.0") + " cM)";
                            // srow collects the HTML header cells in the same order. They are
                            // written once the page head and form are out.
                            srow = srow + "<div class='gf-header-node'>" + HttpUtility.HtmlEncode(me.AdminName) + "</div>";

                            ws.Cells[1, rownum + 1].Style.TextRotation = 90;

                            ws.Column(rownum + 1).Width = 3;
                            ws.Row(rownum - 1).Height = 12;

                            // These four lists grow together by one entry per charted match, so
                            // index x in any of them refers to the same match. A match that joined
                            // several clusters appears once per cluster.
                            ColorList.Add(color);
                            ClusterNumbers.Add(ClusterNumber);
                            // maxCluster only ever grows, so after several WriteData calls it
                            // holds the largest count seen. BuildClusterTrees loops up to this
                            // value.
                            if (ClusterNumber > maxCluster)
                                maxCluster = ClusterNumber;
                            MatchKeys.Add(me.MatchID);
                            rownum++;
                        }


                    }

                    // build the lead data
                    String HTMLLead = this.HTMLLead;
                    // Placeholders are replaced in a local copy. Free text is HTML-encoded because
                    // it goes inside single-quoted attributes. Enums, flags and numbers are
                    // written as names and digits, which FromFolder parses back.
                    HTMLLead = HTMLLead.Replace("%name%", HttpUtility.HtmlEncode(Name));
                    HTMLLead = HTMLLead.Replace("%kitid%", HttpUtility.HtmlEncode(Options.KitID));
                    HTMLLead = HTMLLead.Replace("%midline%", Options.HightlightMidline.ToString());
                    HTMLLead = HTMLLead.Replace("%sortby%", Options.SortBy.ToString());
                    HTMLLead = HTMLLead.Replace("%threshold%", Options.Threshold.ToString());
                    HTMLLead = HTMLLead.Replace("%clustersort%", Options.ClusterSort.ToString());
                    HTMLLead = HTMLLead.Replace("%tagweight%", Options.TagWeight.ToString());
                    HTMLLead = HTMLLead.Replace("%includeorphans%", Options.IncludeOrphans.ToString());
                    HTMLLead = HTMLLead.Replace("%mincm%", Options.mincM.ToString());
                    HTMLLead = HTMLLead.Replace("%maxcm%", Options.maxcM.ToString());

                    // Tag names are joined with commas, the separator FromFolder splits on. A tag
                    // name that contains a comma would come back as two tags.
                    string includeTags = "";
                    foreach (String s in Options.IncludeTags)
                    {
                        if (!string.IsNullOrEmpty(includeTags))
                            includeTags += ",";
                        includeTags += HttpUtility.HtmlEncode(s);
                    }
                    string excludeTags = "";
                    foreach (String s in Options.ExcludeTags)
                    {
                        if (!string.IsNullOrEmpty(excludeTags))
                            excludeTags += ",";
                        excludeTags += HttpUtility.HtmlEncode(s);
                    }

                    HTMLLead = HTMLLead.Replace("%includetags%", includeTags);
                    HTMLLead = HTMLLead.Replace("%excludetags%", excludeTags);

                    writer.Write(HTMLLead);

                    // build the jscode 
                    string jscode = "<script>" + Environment.NewLine + "var topKit = '" + HttpUtility.JavaScriptStringEncode(Options.KitID) + "';" + Environment.NewLine + "var kitList = [";
                    // kitList gets one object per charted position, in chart order, each followed
                    // by ", ". SuperCluster falls back to 0 when the sort produced no supercluster
                    // numbers. Names and links are HTML-encoded first and then escaped for a
                    // JavaScript string.
                    for (int i = 0; i < MatchKeys.Count; i++)
                        jscode += "{\"KitID\":\"" + HttpUtility.JavaScriptStringEncode(Matches[MatchKeys[i]].MatchID) + "\", \"Cluster\":" + ClusterNumbers[i].ToString()
                            + ",\"SuperCluster\":" + (i < SuperClusterNumbers.Count ? SuperClusterNumbers[i] : 0).ToString() + ",\"Name\":\"" + HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(Matches[MatchKeys[i]].AdminName)) + "\",\"TreeURL\":\""
                            + HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(Matches[MatchKeys[i]].TreeURL)) + "\",\"MatchURL\":\"" + HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(Matches[MatchKeys[i]].MatchURL))
                            + "\",\"SharedcM\":\"" + HttpUtility.HtmlEncode(Matches[MatchKeys[i]].SharedCM.ToString("0.0")) + "\"}, ";
                    if (Chromos != null && Chromos.Count > 0)
                    {
                        // The trailing ", " after the last kit entry is cut before the array is
                        // closed. chromoData entries follow the same pattern and are closed
                        // further down.
                        jscode = jscode.Substring(0, jscode.Length - 2) + "];" + Environment.NewLine + "var chromoData = [";
                        foreach (DatabaseCore.CMA_Chromo c in Chromos)
                        {
                            jscode += "{\"KitID\":\"" + HttpUtility.JavaScriptStringEncode(c.KitID) + "\", \"Chromosome\":\"" + c.Chromosome.ToString() + "\", \"cM\":\""
                                        + c.cM.ToString() + "\", \"SNPs\":\"" + c.SNPS.ToString() + "\", \"Start\":\"" + c.Start.ToString() + "\", \"End\":\"" + c.End.ToString() + "\"}, ";
                        }
                    }
                    // Closes whichever array is open, kitList or chromoData, drops its last ", "
                    // and ends the head.
                    jscode = jscode.Substring(0, jscode.Length - 2) + "];" + Environment.NewLine + "</script></head>";
                    writer.Write(jscode);

                    // build the HTML CODE
                    writer.Write(@"<body><div class=""menu""><ul class=""menu-options""><li id=""TagCluster"" class=""menu-option"">View Cluster</li><li id='ChromoCluster' class='menu-option'>View Chromo Browser</li></ul></div><style></style><div id=""TagAddForm"" class=""pop-up-form""><form class=""form-container""><h2 id=""TagFormTitle"">Login</h2><label for=""tagList""><b>Existing Tag</b></label><select id=""tagList""  name=""tagList"" id=""tagList""></select>");
                    writer.Write(@"<div id=""selector-hide-container"">
                    <p class=""fancy"">Fill In Items Below</p>
                    <label for=""tagShapeSelect""><b>Select Shape</b></label>
                    <select id=""gfTagShapeSelect"" name=""tagShapeSelect"">
                        <option value="" "">None</option>
                        <option value=""fas fa-star"">Star</option>
                        <option value=""fas fa-circle"">Circle</option>
                        <option value=""fas fa-heart"">Heart</option>
                        <option value=""fas fa-seedling"">Seedling</option>
                        <option value=""fas fa-leaf"">Leaf</option>
                        <option value=""fas fa-tree"">Tree</option>
                        <option value=""fas fa-file"">File</option>
                        <option value=""fas fa-folder"">Folder</option>
                        <option value=""fas fa-tag"">Tag</option>
                        <option value=""fas fa-pencil-alt"">Pencil</option>
                        <option value=""fas fa-play"">Triangle</option>
                        <option value=""fas fa-square"">Square</option>
                        <option value=""fas fa-cat"">Cat</option>
                        <option value=""fas fa-dog"">Dog</option>
                    </select>
                    <label for=""tagColorSelect""><b>Select Color</b></label>
                    <select id=""gfTagColorSelect"" name=""tagColorSelect"">
                        <option value=""#000000"">Black</option>
                        <option value=""#FF0000"">Red</option>
                        <option value=""#0000FF"">Blue</option>
                        <option value=""#FFFF00"">Yellow</option>
                        <option value=""#6600CC"">Purple</option>
                        <option value=""#009933"">Green</option>
                        <option value=""#FF9900"">Orange</option>
                        <option value=""#FF00FF"">Pink</option>
                    </select>
                    <label id=""tag_label"" for=""tag""><b>Tag Name</b></label>
                    <input id=""tag"" type=""text"" placeholder=""Enter Tag Name"" name=""firstName"" required="""">
                </div>");

                    // The title uses Name and Options.Company. The settings summary beside it
                    // comes from Options.ToString().
                    writer.Write(@"<button type=""button"" id=""submitTag"" class=""btn"">Tag</button><button type=""button"" id=""closeTag"" class=""btn cancel"">Close</button></form></div><div style=""float:left; width:600px;""><h3>The Collins Leeds Method for " + HttpUtility.HtmlEncode(Name) + "(" + HttpUtility.HtmlEncode(Options.Company) + ")</h3></div><div style=\"float:left\">" + Options.ToString() + "</div><div style='clear:both'></div><div class='gf-table'><div class='gf-header'><div class='gf-row-holder'>&nbsp;</div>");
                    writer.Write(srow);
                    writer.Write("  </div>");


                    //Fill the bottom cluster -1 menchers
                    foreach (KeyValuePair<string, CL_Match> m in Matches.Where(x => !WrittenMatchIDs.Contains(x.Key)))
                    {
                        // Matches still in Matches but not charted go below the charted rows on
                        // the Data sheet, marked Dropped. Orphans are an example when
                        // IncludeOrphans is off. These rows have no colour, and in the multi
                        // layout their Supercluster cell is empty.
                        currRow++;

                        switch (Options.ClusterSort)
                        {
                            case ClusterSortOption.BySize:
                            case ClusterSortOption.BycM:
                                dwsMaster.Cells[currRow, 2].Value = "Dropped";
                                dwsMaster.Cells[currRow, 3].Value = m.Value.Name;
                                dwsMaster.Cells[currRow, 4].Value = m.Value.Admin;
                                dwsMaster.Cells[currRow, 5].Value = Math.Round(m.Value.SharedCM, 1);
                                dwsMaster.Cells[currRow, 6].Value = m.Value.MatchURL;
                                dwsMaster.Cells[currRow, 7].Value = m.Value.TreeURL;
                                dwsMaster.Cells[currRow, 8].Value = (m.Value.TreePrivate == "True" ? "(Private Tree)" : " ");
                                dwsMaster.Cells[currRow, 9].Value = m.Value.Notes;
                                break;
                            case ClusterSortOption.BySizeMulti:
                            case ClusterSortOption.BycMMulti:
                                dwsMaster.Cells[currRow, 2].Value = "Dropped";
                                dwsMaster.Cells[currRow, 4].Value = m.Value.Name;
                                dwsMaster.Cells[currRow, 5].Value = m.Value.Admin;
                                dwsMaster.Cells[currRow, 6].Value = Math.Round(m.Value.SharedCM, 1);
                                dwsMaster.Cells[currRow, 7].Value = m.Value.MatchURL;
                                dwsMaster.Cells[currRow, 8].Value = m.Value.TreeURL;
                                dwsMaster.Cells[currRow, 9].Value = (m.Value.TreePrivate == "True" ? "(Private Tree)" : " ");
                                dwsMaster.Cells[currRow, 10].Value = m.Value.Notes;
                                break;
                        }


                    }

                    // Sizes the column and row after the last charted match, but only when at
                    // least one match was charted.
                    if (rownum > 2)
                    {
                        ws.Column(rownum + 1).Width = 3;
                        ws.Row(rownum - 1).Height = 12;
                    }


                    UpdateStatus(0, 0, "Preparing Common Ancestors");
                    String CommonAncestorsJavascript = "";

                    String ClusterList = "";
                    Dictionary<String, String> SurnameWriteups = new Dictionary<string, string>();

                    // cancestors is a lazy query, run again by both loops and by Count below. It
                    // takes only records with a real surname other than "Unknown" whose match is
                    // charted.
                    var cancestors = Ancestors.Where(x => !string.IsNullOrEmpty(x.Surname) && MatchKeys.Contains(x.MatchID) && !x.Surname.Equals("Unknown"));
                    foreach (DatabaseCore.CL_Ancestor Ancestor in cancestors)
                    { //we have the match
                        // Each record gets one CompactAncestors entry with a new GUID key. A
                        // record that already has an entry under == is not added again.
                        if (CompactAncestors.Where(x => x.Key == Ancestor).Count() == 0)
                            CompactAncestors.Add(Ancestor, new AncestorStats() { AncestorKey = Guid.NewGuid().ToString() });
                    }

                    int ccount = 0;
                    foreach (DatabaseCore.CL_Ancestor Ancestor in cancestors)
                    {
                        ccount++;
                        // Progress is reported on every fiftieth record.
                        if (ccount % 50 == 0)
                            UpdateStatus(ccount, cancestors.Count(), "Processing Ancestors");
                        //we have the match
                        AncestorStats compactAncestor = CompactAncestors.Where(x => x.Key == Ancestor).First().Value;
                        String ClusterString = "";
                        String MatchString = "";
                        List<String> ClusterNumbersDone = new List<string>();
                        List<String> MatchesDone = new List<string>();
                        // Finds the record's match among the charted ones, comparing IDs without
                        // regard to case. It then adds the match ID, a "Cluster N - name" label
                        // and the person ID to the ancestor's entry, skipping duplicates.
                        for (int x = 0; x < MatchKeys.Count; x++)
                        {
                            if (MatchKeys[x].ToUpper() == Ancestor.MatchID.ToUpper())
                            {
                                ClusterString = ClusterNumbers[x].ToString();
                                if (!compactAncestor.MatchIDs.Contains(Ancestor.MatchID))
                                    compactAncestor.MatchIDs.Add(Ancestor.MatchID);
                                if (!compactAncestor.MatchNames.Contains("Cluster " + ClusterString + " - " + HttpUtility.HtmlEncode(Matches[MatchKeys[x]].AdminName)))
                                    compactAncestor.MatchNames.Add("Cluster " + ClusterString + " - " + HttpUtility.HtmlEncode(Matches[MatchKeys[x]].AdminName));
                                if (!compactAncestor.PersonIds.Contains(Ancestor.PersonId))
                                    compactAncestor.PersonIds.Add(Ancestor.PersonId);
                            }
                        }
                        // Stores the record's cluster number once per ancestor entry.
                        // BuildClusterTrees looks clusters up by these strings.
                        if (!compactAncestor.ClusterNumbers.Contains(ClusterString))
                            compactAncestor.ClusterNumbers.Add(ClusterString);

                        // For each record equal to this one whose match is charted,
                        // SurnameWriteups gets an entry under both joinings of the two match IDs,
                        // holding names as "|Given Surname|". The bars make the Contains test
                        // match whole names only, so "|Ann Lee|" is not found inside "|Mary Ann
                        // Lee|".
                        foreach (DatabaseCore.CL_Ancestor record in Ancestors.Where(x => x == Ancestor))
                        {
                            for (int x = 0; x < MatchKeys.Count; x++)
                            { //Who else has these ancestors?
                                if (MatchKeys[x].ToUpper() == record.MatchID.ToUpper() && !ClusterNumbersDone.Contains(ClusterNumbers[x].ToString())
                                    && ClusterNumbers[x].ToString() != ClusterString)
                                    ClusterNumbersDone.Add(ClusterNumbers[x].ToString());
                                if (MatchKeys[x].ToUpper() == record.MatchID.ToUpper() && !MatchesDone.Contains(MatchKeys[x]))
                                {
                                    if (!SurnameWriteups.ContainsKey(MatchKeys[x] + Ancestor.MatchID))
                                        SurnameWriteups.Add(MatchKeys[x] + Ancestor.MatchID, "|");
                                    if (!SurnameWriteups.ContainsKey(Ancestor.MatchID + MatchKeys[x]))
                                        SurnameWriteups.Add(Ancestor.MatchID + MatchKeys[x], "|");
                                    if (!SurnameWriteups[Ancestor.MatchID + MatchKeys[x]].Contains("|" + Ancestor.Given + " " + Ancestor.Surname + "|"))
                                        SurnameWriteups[Ancestor.MatchID + MatchKeys[x]] = SurnameWriteups[Ancestor.MatchID + MatchKeys[x]] + Ancestor.Given + " " + Ancestor.Surname + "|";
                                    if (!SurnameWriteups[MatchKeys[x] + Ancestor.MatchID].Contains("|" + Ancestor.Given + " " + Ancestor.Surname + "|"))
                                        SurnameWriteups[MatchKeys[x] + Ancestor.MatchID] = SurnameWriteups[MatchKeys[x] + Ancestor.MatchID] + Ancestor.Given + " " + Ancestor.Surname + "|";
                                }
                            }
                        }
                        foreach (String s in ClusterNumbersDone)
                        {
                            ClusterList = ClusterList + s + ", ";
                        }
                        if (ClusterList.Length > 0)
                        {
                            ClusterList = ClusterList.Substring(0, ClusterList.Length - 2);
                        }
                        foreach (String MatchID in MatchesDone)
                        {
                            MatchString = MatchString + Matches[MatchID].AdminName + ", ";
                        }
                        if (MatchString.Length > 0)
                        {
                            MatchString = MatchString.Substring(0, MatchString.Length - 2);
                        }
                    } // foreach Ancestor
                    // build the writeup
                    int rCAnnum = 2;
                    dwsAncestors.Cells[1, 1].Value = "Surname";
                    dwsAncestors.Cells[1, 2].Value = "Given";
                    dwsAncestors.Cells[1, 3].Value = "Clusters";
                    dwsAncestors.Cells[1, 4].Value = "Matches";
                    int count = 0;
                    // Ancestors with the most match labels come first, both on the sheet and in
                    // ancestorList.
                    foreach (KeyValuePair<DatabaseCore.CL_Ancestor, AncestorStats> ancestor in CompactAncestors.OrderByDescending(x => x.Value.MatchNames.Count))
                    {
                        UpdateStatus(count++, CompactAncestors.Count(), "Writing Common Ancestor");
                        foreach (String matchID in ancestor.Value.MatchIDs)
                        {
                            String ClusterNumberText = "";
                            // Looks up the charted cluster of each match tied to this ancestor,
                            // and the last matching position wins. A match charted in more than
                            // one cluster therefore gets the number of its last position.
                            for (int x = 0; x < MatchKeys.Count; x++)
                            {
                                if (MatchKeys[x] == matchID)
                                {
                                    ClusterNumberText = ClusterNumbers[x].ToString();
                                }
                            }
                            // Adds one entry per match-ancestor pair. Values are HTML-encoded and
                            // then escaped for a JavaScript string, and the final ", " of the list
                            // is trimmed where ancestorList is assembled.
                            CommonAncestorsJavascript = CommonAncestorsJavascript + "{\"MatchID\":\"" + HttpUtility.JavaScriptStringEncode(matchID) + "\", \"Surname\":\"" + HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(ancestor.Key.Surname)) + "\",\"Given\":\"" + HttpUtility.JavaScriptStringEncode(HttpUtility.HtmlEncode(ancestor.Key.Given ?? " ")) + "\",\"ClusterList\":\"" + HttpUtility.JavaScriptStringEncode(ancestor.Value.ClusterList) + "\",\"Matches\":\"" + HttpUtility.JavaScriptStringEncode(ancestor.Value.MatchNameList(ClusterNumberText)) + "\"}, ";
                        }

                        dwsAncestors.Cells[rCAnnum, 1].Value = ancestor.Key.Surname;
                        dwsAncestors.Cells[rCAnnum, 2].Value = ancestor.Key.Given;
                        dwsAncestors.Cells[rCAnnum, 3].Value = ancestor.Value.ClusterList;
                        // Excel gets plain text: any "<br/>" in the match list becomes a line
                        // break, and HTML entities are decoded.
                        dwsAncestors.Cells[rCAnnum, 4].Value = HttpUtility.HtmlDecode(ancestor.Value.MatchNameList("").Replace("<br/>", Environment.NewLine));
                        try
                        {
                            // Row height grows by 18 points per match label, so the wrapped list
                            // shows in full. Any error setting the height is ignored, and the row
                            // keeps its default height.
                            dwsAncestors.Row(rCAnnum).Height = 18 * ancestor.Value.MatchNames.Count;
                        }
                        catch
                        {
                        }
                        dwsAncestors.Cells[rCAnnum, 4].Style.WrapText = true;

                        rCAnnum++;
                    }
                    try
                    {
                        dwsAncestors.Column(1).Width = 30;
                        dwsAncestors.Column(2).Width = 30;
                        dwsAncestors.Column(3).Width = 30;
                        dwsAncestors.Column(4).Width = 100;
                    }
                    catch { }

                    // Turns each stored "|A B|C D|" into "A B, C D". The bars become ", ", which
                    // gives ", A B, C D, ", and Substring then drops two characters at each end.
                    // Every entry holds at least one name, because each is created just before a
                    // name is appended.
                    foreach (String s in SurnameWriteups.Keys.ToList())
                    {
                        SurnameWriteups[s] = SurnameWriteups[s].Replace("|", ", ");
                        SurnameWriteups[s] = SurnameWriteups[s].Substring(2, SurnameWriteups[s].Length - 4);
                    }

                    UpdateStatus(0, MatchKeys.Count, "Writing Basic CSV");
                    using (StreamWriter csv = new StreamWriter(csvfilename))
                    {
                        // Writes one line per charted position, in chart order. The name is quoted
                        // with inner quotes removed, cM has two decimals, and cluster and
                        // supercluster follow, with supercluster 0 outside the multi sorts. Links
                        // are written unquoted, and a private tree's link starts with "(Private)
                        // ".
                        csv.WriteLine("name,cM,cluster,supercluster,matchlink,treelink");
                        for (int x = 0; x < MatchKeys.Count; x++)
                        {
                            CL_Match m = Matches[MatchKeys[x]];

                            String matchlink = "";
                            if (!string.IsNullOrEmpty(m.MatchURL))
                                matchlink = m.MatchURL;

                            String treelink = "";
                            if (!string.IsNullOrEmpty(m.TreeURL))
                            {
                                if (m.TreePrivate == "True")
                                    treelink += "(Private) ";
                                treelink += m.TreeURL;
                            }

                            csv.WriteLine("\"" + m.AdminName.Replace("\"", "") + "\"," + m.SharedCM.ToString("0.00") + "," + ClusterNumbers[x].ToString() + "," + (x < SuperClusterNumbers.Count ? SuperClusterNumbers[x] : 0).ToString() + "," + matchlink + "," + treelink);
                            UpdateStatus(x, MatchKeys.Count, "Lines Written");
                        }
                    }

                    UpdateStatus(0, MatchKeys.Count, "Beginning color painting!");
                    // Writes one HTML row and paints one sheet row for each charted match x, then
                    // walks every column y. ClusterNumbers never decrease along the chart order,
                    // and under the multi sorts neither do SuperClusterNumbers. A cell gets an
                    // edge where the neighbouring index holds a different number or where it is
                    // the first or last index, and this outlines each square block.
                    for (int x = 0; x < MatchKeys.Count; x++)
                    {
                        // get some color going
                        UpdateStatus(x, MatchKeys.Count, "Colors Painted");
                        String rowMatch = MatchKeys[x];
                        CL_Match match = Matches[rowMatch];
                        // The diagonal cell, row x + 2 and column x + 3, is the match against
                        // itself. It is black when HightlightMidline is on and filled with its
                        // cluster's colour otherwise.
                        ws.Cells[x + 2, x + 3].Style.Fill.PatternType = ExcelFillStyle.Solid;
                        if (Options.HightlightMidline)
                            ws.Cells[x + 2, x + 3].Style.Fill.BackgroundColor.SetColor(Color.FromName("Black"));
                        else
                            ws.Cells[x + 2, x + 3].Style.Fill.BackgroundColor.SetColor(Color.FromArgb(ColorList[x].R, ColorList[x].G, ColorList[x].B));

                        // keep building the shell
                        writer.Write("<div class='gf-row' data-kit-id='" + HttpUtility.HtmlEncode(rowMatch) + "'><div class='gf-row-tree'>");

                        // Only absolute http or https links become anchors. Anything else,
                        // including an empty or relative URL, leaves a blank tree cell.
                        if (IsWebLink(match.TreeURL))
                        {
                            if (match.TreePrivate == "True")
                            {
                                writer.Write("<a title='[Private tree]' class='gf-tree-private' href='" + HttpUtility.HtmlEncode(match.TreeURL) + "' target='_blank'>&#127795;</a>");
                            }
                            else
                            {
                                writer.Write("<a href='" + HttpUtility.HtmlEncode(match.TreeURL) + "' target='_blank'>&#127795;</a>");
                            }
                        }
                        else
                        {
                            writer.Write("&nbsp;");
                        }
                        // Picks one of the template's ten highlight classes: cluster 12 gives (12
                        // - 1) % 10 + 1 = 2.
                        writer.Write("</div><div class='gf-row-cm'>" + match.SharedCM.ToString("0.0") + " cM</div><div class='gf-row-name gf-highlight-cluster-" + ((ClusterNumbers[x] - 1) % 10 + 1).ToString() + "'>");

                        if (IsWebLink(match.MatchURL))
                        {
                            writer.Write("<a href='" + HttpUtility.HtmlEncode(match.MatchURL) + "' target='_blank'>" + HttpUtility.HtmlEncode(match.AdminName) + "</a>");
                        }
                        else
                        {
                            writer.Write(HttpUtility.HtmlEncode(match.AdminName));
                        }

                        writer.Write("&nbsp;</div>");


                        // lets do the y-axis going across.
                        for (int y = 0; y < MatchKeys.Count; y++)
                        {
                            string superborders = "";
                            int bordercount = 20;
                            // get some color going
                            String colMatch = MatchKeys[y];
                            string ancestorMark = "";
                            string ancestorNames = "";
                            // Looks up the ancestors shared by this column and row match, under
                            // the key column ID then row ID. ancestorMark adds an icon, and
                            // ancestorNames adds a bracketed list for the tooltip.
                            if (SurnameWriteups.ContainsKey(colMatch + rowMatch))
                            {
                                ancestorMark = "&#127811;";
                                ancestorNames = " [" + HttpUtility.HtmlEncode(SurnameWriteups[colMatch + rowMatch]) + "]";
                            }
                            CL_Match colmatch = Matches[colMatch];
                            // Supercluster edges are drawn only when both indexes have
                            // supercluster numbers, that is under the multi sorts, and only in
                            // cells whose row and column share a supercluster. They are medium
                            // grey lines on the sheet and gf-superborder classes in the HTML.
                            if (SuperClusterNumbers.Count > x && SuperClusterNumbers.Count > y)
                            {

                                if (SuperClusterNumbers[x] == SuperClusterNumbers[y])
                                {
                                    if (y == 0)
                                    {
                                        ws.Cells[x + 2, y + 3].Style.Border.Left.Style = ExcelBorderStyle.Medium;
                                        ws.Cells[x + 2, y + 3].Style.Border.Left.Color.SetColor(System.Drawing.Color.Gray);
                                        superborders = superborders + "gf-superborder-left ";
                                        bordercount = bordercount - 1;
                                    }
                                    else
                                    {
                                        // Example with superclusters [1, 1, 2] at indexes 0 to 2:
                                        // indexes 0 and 2 get left edges, being first and
                                        // following a smaller number. Indexes 1 and 2 get right
                                        // edges, preceding a larger number and being last.
                                        if (SuperClusterNumbers[y - 1] < SuperClusterNumbers[y])
                                        {
                                            ws.Cells[x + 2, y + 3].Style.Border.Left.Style = ExcelBorderStyle.Medium;
                                            ws.Cells[x + 2, y + 3].Style.Border.Left.Color.SetColor(System.Drawing.Color.Gray);
                                            superborders = superborders + "gf-superborder-left ";
                                            bordercount = bordercount - 1;
                                        }
                                    }
                                    if (y < SuperClusterNumbers.Count - 1)
                                    {
                                        if (SuperClusterNumbers[y + 1] > SuperClusterNumbers[y])
                                        {
                                            ws.Cells[x + 2, y + 3].Style.Border.Right.Style = ExcelBorderStyle.Medium;
                                            ws.Cells[x + 2, y + 3].Style.Border.Right.Color.SetColor(System.Drawing.Color.Gray);
                                            superborders = superborders + "gf-superborder-right ";
                                            bordercount = bordercount - 1;
                                        }
                                    }
                                    else
                                    {
                                        ws.Cells[x + 2, y + 3].Style.Border.Right.Style = ExcelBorderStyle.Medium;
                                        ws.Cells[x + 2, y + 3].Style.Border.Right.Color.SetColor(System.Drawing.Color.Gray);
                                        superborders = superborders + "gf-superborder-right ";
                                        bordercount = bordercount - 1;
                                    }
                                    if (x == 0)
                                    {
                                        ws.Cells[x + 2, y + 3].Style.Border.Top.Style = ExcelBorderStyle.Medium;
                                        ws.Cells[x + 2, y + 3].Style.Border.Top.Color.SetColor(System.Drawing.Color.Gray);
                                        superborders = superborders + "gf-superborder-top ";
                                        bordercount = bordercount - 1;
                                    }
                                    else
                                    {
                                        if (SuperClusterNumbers[x - 1] < SuperClusterNumbers[x])
                                        {
                                            ws.Cells[x + 2, y + 3].Style.Border.Top.Style = ExcelBorderStyle.Medium;
                                            ws.Cells[x + 2, y + 3].Style.Border.Top.Color.SetColor(System.Drawing.Color.Gray);
                                            superborders = superborders + "gf-superborder-top ";
                                            bordercount = bordercount - 1;
                                        }
                                    }
                                    if (x < SuperClusterNumbers.Count - 1)
                                    {
                                        if (SuperClusterNumbers[x + 1] > SuperClusterNumbers[x])
                                        {
                                            ws.Cells[x + 2, y + 3].Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
                                            ws.Cells[x + 2, y + 3].Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Gray);
                                            superborders = superborders + "gf-superborder-bottom ";
                                            bordercount = bordercount - 1;
                                        }
                                    }
                                    else
                                    {
                                        ws.Cells[x + 2, y + 3].Style.Border.Bottom.Style = ExcelBorderStyle.Medium;
                                        ws.Cells[x + 2, y + 3].Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Gray);
                                        superborders = superborders + "gf-superborder-bottom ";
                                        bordercount = bordercount - 1;
                                    }
                                }
                            }
                            // Cluster edges follow the same rule with thin black lines and
                            // gf-border classes, so each cluster block sits inside its
                            // supercluster outline.
                            if (ClusterNumbers[x] == ClusterNumbers[y])
                            {
                                if (y == 0)
                                {
                                    ws.Cells[x + 2, y + 3].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                                    ws.Cells[x + 2, y + 3].Style.Border.Left.Color.SetColor(System.Drawing.Color.Black);
                                    superborders = superborders + "gf-border-left ";
                                    bordercount = bordercount - 1;
                                }
                                else
                                {
                                    if (ClusterNumbers[y - 1] < ClusterNumbers[y])
                                    {
                                        ws.Cells[x + 2, y + 3].Style.Border.Left.Style = ExcelBorderStyle.Thin;
                                        ws.Cells[x + 2, y + 3].Style.Border.Left.Color.SetColor(System.Drawing.Color.Black);
                                        superborders = superborders + "gf-border-left ";
                                        bordercount = bordercount - 1;
                                    }
                                }
                                if (y < ClusterNumbers.Count - 1)
                                {
                                    if (ClusterNumbers[y + 1] > ClusterNumbers[y])
                                    {
                                        ws.Cells[x + 2, y + 3].Style.Border.Right.Style = ExcelBorderStyle.Thin;
                                        ws.Cells[x + 2, y + 3].Style.Border.Right.Color.SetColor(System.Drawing.Color.Black);
                                        superborders = superborders + "gf-border-right ";
                                        bordercount = bordercount - 1;
                                    }
                                }
                                else
                                {
                                    ws.Cells[x + 2, y + 3].Style.Border.Right.Style = ExcelBorderStyle.Thin;
                                    ws.Cells[x + 2, y + 3].Style.Border.Right.Color.SetColor(System.Drawing.Color.Black);
                                    superborders = superborders + "gf-border-right ";
                                    bordercount = bordercount - 1;
                                }
                                if (x == 0)
                                {
                                    ws.Cells[x + 2, y + 3].Style.Border.Top.Style = ExcelBorderStyle.Thin;
                                    ws.Cells[x + 2, y + 3].Style.Border.Top.Color.SetColor(System.Drawing.Color.Black);
                                    superborders = superborders + "gf-border-top ";
                                    bordercount = bordercount - 1;
                                }
                                else
                                {
                                    if (ClusterNumbers[x - 1] < ClusterNumbers[x])
                                    {
                                        ws.Cells[x + 2, y + 3].Style.Border.Top.Style = ExcelBorderStyle.Thin;
                                        ws.Cells[x + 2, y + 3].Style.Border.Top.Color.SetColor(System.Drawing.Color.Black);
                                        superborders = superborders + "gf-border-top ";
                                        bordercount = bordercount - 1;
                                    }
                                }
                                if (x < ClusterNumbers.Count - 1)
                                {
                                    if (ClusterNumbers[x + 1] > ClusterNumbers[x])
                                    {
                                        ws.Cells[x + 2, y + 3].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                                        ws.Cells[x + 2, y + 3].Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Black);
                                        superborders = superborders + "gf-border-bottom ";
                                        bordercount = bordercount - 1;
                                    }
                                }
                                else
                                {
                                    ws.Cells[x + 2, y + 3].Style.Border.Bottom.Style = ExcelBorderStyle.Thin;
                                    ws.Cells[x + 2, y + 3].Style.Border.Bottom.Color.SetColor(System.Drawing.Color.Black);
                                    superborders = superborders + "gf-border-bottom ";
                                    bordercount = bordercount - 1;
                                }
                            }

                            //    Are these two matches in a cluster together?
                            if (ICWs.Where(x2 => x2.ICWID == rowMatch && x2.MatchID == colMatch).Count() > 0)
                            { // PLOT mine is in your
                                // A shared match is plotted when rowMatch is listed as the ICWID
                                // of colMatch. The test is directional, so a pair listed only one
                                // way fills only one of the two mirrored cells.
                                ws.Cells[x + 2, y + 3].Style.Fill.PatternType = ExcelFillStyle.Solid;
                                // When both matches share a cluster, the cell takes that cluster's
                                // colour. Otherwise the sheet cell is grey, and the HTML gradients
                                // take the top colour from the cluster at the smaller index and
                                // the bottom colour from the larger one.
                                if (ClusterNumbers[x] == ClusterNumbers[y])
                                {
                                    writer.Write("<div data-cluster-id='" + ClusterNumbers[x].ToString() + "' data-kit-one-id='" + HttpUtility.HtmlEncode(colMatch) + "' data-kit-two-id='" + HttpUtility.HtmlEncode(rowMatch) + "' class='gf-relation-inside-cluster-" + ((ClusterNumbers[y] - 1) % 10 + 1).ToString() + " " + superborders + "' title='" + HttpUtility.HtmlEncode(colmatch.AdminName) + " : " + HttpUtility.HtmlEncode(match.AdminName) + ancestorNames + "'>" + ancestorMark + "</div>");
                                    ws.Cells[x + 2, y + 3].Style.Fill.BackgroundColor.SetColor(ColorList[x]);
                                }
                                else
                                {
                                    writer.Write("<div class='gf-relation-outside gf-relation-outside-top-cluster-" + ((ClusterNumbers[Math.Min(y, x)] - 1) % 10 + 1).ToString() + " " + superborders + "' title='" + HttpUtility.HtmlEncode(colmatch.AdminName) + " : " + HttpUtility.HtmlEncode(match.AdminName) + ancestorNames + "'><div class='gf-relation-outside-bottom-cluster-" + ((ClusterNumbers[Math.Max(y, x)] - 1) % 10 + 1).ToString() + "'>" + ancestorMark + "</div></div>");
                                    ws.Cells[x + 2, y + 3].Style.Fill.BackgroundColor.SetColor(oColor);
                                }
                            }
                            else // HIGHLIGHT THE MIDDLE LINE
                            {
                                // A diagonal cell with no self pair shows the cluster number, on
                                // black or in the cluster colour. Other unlinked cells stay blank
                                // apart from an ancestor icon.
                                if (y == x) // Good grief, this is silly
                                {
                                    if (Options.HightlightMidline)
                                        writer.Write("<div data-cluster-id='" + ClusterNumbers[x].ToString() + "' data-kit-one-id='" + HttpUtility.HtmlEncode(colMatch) + "' data-kit-two-id='" + HttpUtility.HtmlEncode(rowMatch) + "'  class='gf-self " + superborders + "' title='" + HttpUtility.HtmlEncode(colmatch.AdminName + " x " + match.AdminName) + ancestorNames + "'>" + ClusterNumbers[x].ToString() + "</div>");
                                    else
                                        writer.Write("<div data-cluster-id='" + ClusterNumbers[x].ToString() + "' data-kit-one-id='" + HttpUtility.HtmlEncode(colMatch) + "' data-kit-two-id='" + HttpUtility.HtmlEncode(rowMatch) + "'  class='gf-relation-inside-cluster-" + ((ClusterNumbers[x] - 1) % 10 + 1).ToString() + " " + superborders + "' title='" + HttpUtility.HtmlEncode(colmatch.AdminName + " x " + match.AdminName) + ancestorNames + "'>" + ClusterNumbers[x].ToString() + "</div>");
                                }
                                else
                                {
                                    // ancestorNames is " [" + names + "]", so more than three
                                    // characters means the name list is not empty and the cell
                                    // gets a tooltip. An empty list gives " []", which is exactly
                                    // three.
                                    if (ancestorNames.Length > 3)
                                        writer.Write("<div class='" + superborders + "gf-relation-none' title='" + HttpUtility.HtmlEncode(colmatch.AdminName + " x " + match.AdminName) + ancestorNames + "'>" + ancestorMark + " </div>");
                                    else
                                        writer.Write("<div class='" + superborders + "gf-relation-none'>" + ancestorMark + "</div>");
                                }
                            }
                        }
                        writer.Write("</div>");

                        // set the table and map width
                        ws.Column(1).Width = 3;
                        // These widths are set again on every row pass; only the final values
                        // matter.
                        ws.Column(2).Width = 200;
                        dwsMaster.Column(1).Width = 3;
                        dwsMaster.Column(3).Width = 200;
                    }



                    // Wraps the ancestor entries in an ancestorList script and trims the trailing
                    // ", ", but only when there is at least one entry. Otherwise nothing is added
                    // to the page.
                    if (CommonAncestorsJavascript.Length > 2)
                        CommonAncestorsJavascript = "<script>var ancestorList = [" + CommonAncestorsJavascript.Substring(0, CommonAncestorsJavascript.Length - 2) + "];</script>";


                    writer.Write("</div><div style='font-size:12px'>Generated by AlnoTro&nbsp;&nbsp;<span id='gfstatus'>Checking for ElvoNo Bridge...</span></div>"
                        + "<div class=\"modal-overlay closed\" id=\"modal-overlay\"></div>"
                        + "<div class=\"modal closed\" id=\"modal\">"
                        + "<button class=\"close-button\" id=\"close-button\">X</button>"
                        + "<div class=\"modal-guts\">"
                        + "<h1>People In Cluster</h1>"
                        + "<table id=\"matchTable\" class=\"pure-table pure-table-horizontal\">"
                        + "<thead><tr><th>&nbsp;</th><th>Shared cM</th><th>Person</th><th>Tag</th></tr></thead>"
                        + "<tbody></tbody>"
                        + "</table>"
                        + "<h2>Ancestors In Cluster</h2>"
                        + "<table id=\"surnameTable\" class=\"pure-table pure-table-horizontal\">"
                        + "<thead><tr><th>Surname</th><th>Given</th><th>Clusters</th><th>Matches</th></tr></thead>"
                        + "<tbody></tbody>"
                        + "</table>"
                        + "</div>"
                        + "</div>"
                        + "<div class='modal-overlay closed' id='chromo-modal-overlay'></div>"
                        + "<div class='modal chromo-modal closed' id='chromo-modal'>"
                        + "<button class='close-button' id='chromo-close-button'>X</button>"
                        + "<div class='chromo-modal-guts'>"
                        + "<h1>Chromosome Browser For Cluster</h1>"
                        + "<div id='chromo-header'></div>"
                        + "<div style='clear:both' />"
                        + "<div id='chromo-container'> </div>"
                        + "</div>"
                        + "</div></body>" + CommonAncestorsJavascript + "</html>");
                    // The HTML file is closed before the workbook is saved, so a failed save still
                    // leaves a complete chart page.
                    writer.Close();

                    try
                    {
                        // If saving under the full name fails, a second try uses a name without
                        // Name. If that fails as well, the failure is only reported through
                        // ProgressChanged, and no exception leaves the method.
                        pck.SaveAs(new FileInfo(filename));
                    }
                    catch (Exception e)
                    {
                        // Just make this dynamic so it can still be written
                        try
                        {
                            filename = Path.Combine(Folder, "clm3d_" + DateTime.Now.ToString("yyyyMMddhh24mm_") + Options.mincM.ToString() + "_" + Options.maxcM.ToString() + ".xlsx");
                            pck.SaveAs(new FileInfo(filename));
                        }
                        catch (Exception)
                        {
                            UpdateStatus(0, 0, "Unable to save file: " + filename + ".  Is it open in another program?");
                        }
                    }
                }
                UpdateStatus(maxCluster, maxCluster, "Clusters finished Created.  Done!");
                // outfile gets the HTML path whichever name the workbook was saved under.
                outfile = htmlfilename;
            }
        }

        /// <summary>
        /// Builds the cluster GEDCOM files, ignoring any error.
        /// </summary>
        private async void BuildClusterTreesAsync()
        {
            // The body has no await, so BuildClusterTrees runs to completion on the caller's
            // thread before this returns.
            try
            {
                BuildClusterTrees();
            }
            catch (Exception ex)
            {
            }
        }

        /// <summary>
        /// When run, will build a GEDCOM file for each cluster based on the common ancestors found in that cluster.
        /// </summary>
        public void BuildClusterTrees()
        {
            // Walks cluster numbers 1 to maxCluster, as set by WriteData, so it must run after
            // WriteData. Only ancestors tied to more than one match and to the current cluster are
            // passed on, and a cluster with none gets no file. Each file is named Cluster_N.ged
            // and goes in ExportDir.
            int currCluster = 1;
            while (currCluster <= maxCluster)
            {
                UpdateStatus(currCluster, maxCluster, "Creating Cluster GEDCOM");
                // The cluster numbers in AncestorStats are strings, hence currCluster.ToString().
                // The query is lazy, so it runs again for Count and wherever it is enumerated
                // later.
                IEnumerable<KeyValuePair<CL_Ancestor, AncestorStats>> ClusterAncestors = CompactAncestors.Where(x => x.Value.ClusterNumbers.Contains(currCluster.ToString()) && x.Value.MatchIDs.Count > 1);
                DGedcom cluster = new DGedcom();

                if (ClusterAncestors.Count() > 0)
                {
                    cluster.CreateCluster("Cluster_" + (currCluster).ToString(), ClusterAncestors, Ancestors);

                    cluster.SaveFile(Path.Combine(ExportDir, "Cluster_" + (currCluster).ToString() + ".ged"));

                }
                currCluster++;
            }
        }

        /// <summary>
        /// Groups the matches into clusters.
        /// </summary> 
        public void FindClusters()
        {
            // Runs the whole grouping: it builds tag pairs, calls PareMatches, calls
            // FindhighestClusters repeatedly, then folds one-member clusters into larger ones. The
            // result replaces Clusters, and TagICWs is rebuilt on every call.
            this.TagICWs = new List<CL_ICW>();
            try
            {
                // Tag pairs are built when tags weight the clustering or when include or exclude
                // filters are set; other runs leave TagICWs empty. The pairs are built before
                // PareMatches, so they can name kits that PareMatches later removes.
                if (!(Options.TagWeight == TagWeightOption.None && Options.IncludeTags.Count <= 0) || Options.ExcludeTags.Count > 0)
                {
                    int totalTags = TagKits.Count;
                    int tagCount = 0;
                    UpdateStatus(0, totalTags, "Applying Tag Weights");
                    foreach (List<String> tagList in TagKits.Values.ToList())
                    {
                        // Intersect keeps each tagged kit that is a loaded match once. Every
                        // ordered pair of distinct kits is added, so a tag on four kits adds
                        // twelve pairs, and a pair already added by another tag is not repeated.
                        IEnumerable<String> ClassList = tagList.Intersect(Matches.Keys);
                        foreach (String k1 in ClassList)
                            foreach (String k2 in ClassList)
                            {
                                if (k1 != k2)
                                {
                                    if (TagICWs.Where(x => x.ICWID == k1 && x.MatchID == k2).Count() == 0)
                                        this.TagICWs.Add(new CL_ICW() { ICWID = k1, MatchID = k2 });
                                }
                            }
                        tagCount++;
                        UpdateStatus(0, totalTags, "Applying Tag Weights");
                    }
                }
            }
            catch
            {
            }
            // pare the matches and ICWs if certian tag conditions are not met.
            PareMatches();

            // cycle throug the Match list.
            List<List<string>> ClusterList = new List<List<string>>();

            // init the process
            UpdateStatus(0, Matches.Count, "Matches Clustered");

            // start with one
            List<string> current = FindhighestClusters(ClusterList, false);


            // Each pass adds the cluster just found. A one-member result ends the search, and
            // every match not yet in any list becomes a one-member cluster of its own. A null
            // result, an empty result or Cancel also end the loop.
            do
            {
                if (current != null)
                {
                    ClusterList.Add(current);

                    if (current.Count == 1)
                    { // if you have a single member, drop to solo clusters
                        foreach (KeyValuePair<string, DatabaseCore.CL_Match> me in Matches)
                        {
                            bool inCluster = false;
                            foreach (List<string> x in ClusterList)
                            {
                                if (x.Contains(me.Key))
                                    inCluster = true;
                            }
                            if (!inCluster)
                                ClusterList.Add(new List<string>() { me.Key });
                        }
                        current = null;
                    }
                    else
                    {
                        current = FindhighestClusters(ClusterList, false);
                    }
                }
            } while (current != null && current.Count > 0 && !Cancel);

            // now lets add or subtract shared matches from one cluster to another!
            List<String> AddList = new List<string>();
            List<String> addedClusters = new List<string>();
            // Each match in a one-member cluster becomes a candidate for joining a larger group.
            foreach (List<string> single in ClusterList.Where((x => x.Count() == 1)))
            { // ok, we get you now
                foreach (String s in single)
                {
                    AddList.Add(s);
                }
            }
            int currRow = 0;
            int totalRow = AddList.Count - addedClusters.Count;
            foreach (String m in AddList.Where(x => !addedClusters.Contains(x)))
            { // we have the match   
                currRow++;
                UpdateStatus(currRow, totalRow, "Cross-combining Clusters");
                foreach (List<String> cluster in ClusterList)
                {
                    // A candidate joins any cluster in which it is the ICWID of pairs with at
                    // least the threshold weight times that cluster's size of members: with
                    // Standard 0.5, a cluster of 6 needs 3. It can join several clusters,
                    // including other one-member ones, and is added at the end of each.
                    int score = ICWs.Where(x => x.ICWID == m && cluster.Contains(x.MatchID)).Count() + 1;
                    if ((score - 1) >= (cluster.Count) * ThresholdWeight(Options.Threshold))
                    {
                        addedClusters.Add(m); // toss it in, its good
                        cluster.Add(m);
                    }
                }
            }

            // Removes the candidate's own one-member list, found as the first list that starts
            // with its ID. addedClusters names a match once for each cluster it joined, and
            // catches cover lookups that find nothing. A one-member list that has taken in others
            // still starts with its own match, so it is removed too when that match has joined
            // elsewhere.
            foreach (String added in addedClusters)
            {
                try
                {
                    ClusterList.Remove(ClusterList.Where(x => x.Count > 0 && x.First() == added).First());
                }
                catch
                {
                }
            }

            // returns the list
            this.Clusters = ClusterList;
        }

        /// <summary>
        /// Returns true only for absolute http or https URIs. Null, empty, relative or other-scheme
        /// values give false, so such links are not turned into anchors.
        /// </summary>
        internal static bool IsWebLink(string url)
        {
            Uri uri;
            return Uri.TryCreate(url, UriKind.Absolute, out uri)
                && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps);
        }

        /// <summary>
        /// The share of the other group members a match must share matches with to stay in a
        /// cluster. Standard is 0.5, Easy 0.33 and Strict 0.65; any other value falls back to
        /// 0.65.
        /// </summary>
        private double ThresholdWeight(InclusionThreshold Threshold)
        {
            switch (Threshold)
            {
                case InclusionThreshold.Standard:
                    return 0.5;
                case InclusionThreshold.Easy:
                    return 0.33;
                case InclusionThreshold.Strict:
                    return 0.65;
                default:
                    return 0.65;
            }
        }

        /// <summary>
        /// Orders clusters into superclusters. The largest unplaced cluster, by size or by top
        /// shared cM, opens a new supercluster, followed by every unplaced cluster
        /// FindRelatedClusters judges related to it, all under the same number. Related clusters
        /// are not searched from in turn. SuperClusterNumbers gets one entry per member, in the
        /// returned order. Contains compares list references, which works because LocalClusters
        /// yields the same list objects from Clusters on every pass.
        /// </summary>
        private List<List<String>> SortByInclusion(IEnumerable<List<String>> LocalClusters, ref List<int> SuperClusterNumbers)
        {
            List<List<String>> ret = new List<List<string>>();
            int superclusternumber = 0;
            // The loop ends once every cluster is placed. LocalClusters.Count() runs the query
            // again on each pass.
            while (ret.Count < LocalClusters.Count())
            {
                UpdateStatus(ret.Count, LocalClusters.Count(), "Superclustering");
                superclusternumber++;
                List<String> largestcluster = null;
                // WriteData calls this only under the two multi sorts, which are the only values
                // this switch handles.
                switch (Options.ClusterSort)
                {
                    case ClusterSortOption.BySizeMulti:
                        largestcluster = LocalClusters.Where(x => !ret.Contains(x)).OrderByDescending(x => x.Count()).FirstOrDefault();
                        break;
                    case ClusterSortOption.BycMMulti:
                        largestcluster = LocalClusters.Where(x => !ret.Contains(x)).OrderByDescending(x => MaxcM(x)).FirstOrDefault();
                        break;
                }
                if (largestcluster != null)
                {
                    for (int c = 0; c < largestcluster.Count; c++)
                        SuperClusterNumbers.Add(superclusternumber);
                    ret.Add(largestcluster);
                    List<List<string>> relatedClusters = FindRelatedClusters(LocalClusters, largestcluster, ret);
                    if (relatedClusters != null)
                    {
                        foreach (List<String> c in relatedClusters)
                        {
                            for (int i = 0; i < c.Count; i++)
                                SuperClusterNumbers.Add(superclusternumber);

                            ret.Add(c);
                        }
                    }
                }
            }
            return ret;
        }

        /// <summary>
        /// Scores each unplaced cluster against the seed by counting pairs whose ICWID is in the
        /// seed and whose MatchID is in the candidate, adding twice the tag pairs under
        /// SuperCluster weighting. It keeps clusters whose score per member pair is above 0.15.
        /// Example with a seed of 5 and a candidate of 4: 3 pairs give 3 / 4 / 5 = 0.15, which is
        /// not enough, and 4 pairs give 0.2, which joins. Results keep the same size or cM order
        /// used for seeds.
        /// </summary>
        private List<List<String>> FindRelatedClusters(IEnumerable<List<String>> LocalClusters, List<String> relatedCluster, List<List<String>> ret)
        {
            List<List<string>> ClusterList = new List<List<string>>();
            switch (Options.ClusterSort)
            {
                case ClusterSortOption.BySizeMulti:
                    foreach (List<String> cluster in LocalClusters.Where(x => !ret.Contains(x)).OrderByDescending(x => x.Count()))
                    {
                        int relatedScore = ICWs.Where(x => relatedCluster.Contains(x.ICWID) && cluster.Contains(x.MatchID)).Count();
                        if (Options.TagWeight == TagWeightOption.SuperCluster)
                        {
                            int tRelatedScore = TagICWs.Where(x => relatedCluster.Contains(x.ICWID) && cluster.Contains(x.MatchID)).Count() * 2;
                            relatedScore = relatedScore + tRelatedScore;
                        }
                        if (((double)relatedScore / cluster.Count() / relatedCluster.Count) > 0.15)
                            ClusterList.Add(cluster);
                    }
                    break;
                case ClusterSortOption.BycMMulti:
                    foreach (List<String> cluster in LocalClusters.Where(x => !ret.Contains(x)).OrderByDescending(x => MaxcM(x)))
                    {
                        int relatedScore = ICWs.Where(x => relatedCluster.Contains(x.ICWID) && cluster.Contains(x.MatchID)).Count();
                        if (Options.TagWeight == TagWeightOption.SuperCluster)
                        {
                            int tRelatedScore = TagICWs.Where(x => relatedCluster.Contains(x.ICWID) && cluster.Contains(x.MatchID)).Count() * 2;
                            relatedScore = relatedScore + tRelatedScore;
                        }
                        if (((double)relatedScore / cluster.Count() / relatedCluster.Count) > 0.15)
                            ClusterList.Add(cluster);
                    }
                    break;
            }
            return ClusterList;
        }

    }
}
