/*
 * Holds every setting the engine receives for one tile set. It covers the grid, scan, beam, focus
 * and stigmation, working distance, and plugin acquisition. The class does no validation itself,
 * so any check of ranges or consistency is up to the code that reads it.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using Rendario.Applications.SAL;
using Rendario.Common.Metadata;
using Rendario.Types;

namespace RENDARIO.Applications.Tiling.Interfaces
{
    // The tile set that the application hands the engine.
    public class TileSetDefinition
    {
        public Guid Guid { get; set; }
        public BeamType BeamType { get; set; }
        public Angle ScanRotation { get; set; }
        /// <summary>
        /// Stored next to ScanRotation as its own value; nothing here combines the two.
        /// </summary>
        public Angle ScanRotationOffsets { get; set; }
        public Length HorizontalFieldWidth { get; set; }
        public Size BeamResolution { get; set; }
        // the centre of the set
        public Position TileOrigin { get; set; }
        /// <summary>
        /// Rows and Columns give the grid's size, and TileMap lists the cells to visit within it.
        /// </summary>
        public uint Rows { get; set; }
        public uint Columns { get; set; }
        // percent
        public double OverlapHorizontal { get; set; }
        /// <summary>
        /// Same percent unit as the horizontal overlap. In StagePositioning a value of 10 makes the
        /// step between tiles 90% of the tile size.
        /// </summary>
        public double OverlapVertical { get; set; }
        /// <summary>
        /// When enabled, StagePositioning multiplies the X parts of its step vectors by
        /// StageCorrectionX and the Y parts by StageCorrectionY.
        /// </summary>
        public bool StageCorrectionEnabled { get; set; }
        public double StageCorrectionX { get; set; }
        public double StageCorrectionY { get; set; }
        // a name of ElectronBeamLensMode
        public string LensMode { get; set; }
        public bool UseExplicitStigmationValue { get; set; }
        public PointVolt BeamStigmation { get; set; }
        public Volt BeamHighVoltage { get; set; }
        public Ampere BeamCurrent { get; set; }
        // quad index, detector name
        public IList<Tuple<int, string>> Quads { get; set; }
        public bool InitialAutoFocus { get; set; }
        public bool InitialAutoStigmation { get; set; }
        public bool AutoFocus { get; set; }
        public bool AutoStigmation { get; set; }
        public bool AutoContrastBrightness { get; set; }
        public Length WorkingDistance { get; set; }
        public bool WorkingDistanceUseDegauss { get; set; }
        public bool UseWorkingDistancePerTile { get; set; }
        public bool InterpolateWorkingDistance { get; set; }
        /// <summary>
        /// Three positions, each with its working distance, define a plane; Plane computes that
        /// plane's height at any point.
        /// </summary>
        public Position InterpolationReferencePositon1 { get; set; }
        public Position InterpolationReferencePositon2 { get; set; }
        public Position InterpolationReferencePositon3 { get; set; }
        public Length InterpolationReferenceWD1 { get; set; }
        public Length InterpolationReferenceWD2 { get; set; }
        public Length InterpolationReferenceWD3 { get; set; }
        /// <summary>
        /// CreateTileSet sets this to true exactly when GdiAssemblyPath is non-null. The GUID, name
        /// and custom parameters match what ProjectInfo and IAutomationActivity.Initialize take.
        /// </summary>
        public bool IsGdiAcquisition { get; set; }
        public string GdiAssemblyPath { get; set; }
        public Guid GdiProjectGuid { get; set; }
        public string GdiProjectName { get; set; }
        public IDictionary<string, object> GdiCustomParameters { get; set; }
        // X = column, Y = row, from 0
        public IEnumerable<Point> TileMap { get; set; }
        public TimeSpan StageSettleDelay { get; set; }
        public Dwell DwellTime { get; set; }
        public uint LineIntegration { get; set; }
        public uint ScanInterlacing { get; set; }
        public int NumberOfFrames { get; set; }
        // bits
        public int ColorDepth { get; set; }
    }
}
