/*
 * Builds a blend curve from a designed curve, spread over the already-generated path sections from
 * the current seek position up to a named marker. TryCalculateValues only parses the marker name
 * and curve JSON. GetBlendCurveData does the work against a PatternRunContext: it counts how many
 * points each section contributes before the marker, then samples the curve. It cuts the samples
 * into one list per section at percentages matching each section's share of points. It equalizes
 * point counts with FillOutPoints and splices the cut lists back into the section point lists.
 */
using CodeModel.Blockly.Models.Compose;
using CodeModel.Blockly.Models.Splines;
using Microsoft.Xna.Framework;
using SandboxLib;
using SandboxLib.Foundations;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace CodeModel.Blockly.Models
{
    public class PatternRHSBlendCurveBlock : BlocklyBlock, IHasPercentageCurve
    {
        private string curveJson;
        private string markerName;
        private float degreeChange = 10;
        private BezierInfo bezierInfo;

        public PatternRHSBlendCurveBlock(BlocklyTree tree, BlocklyBase parent, BlocklyBlock prevSibling, XmlNode node)
            : base(tree, parent, prevSibling, node)
        {
        }

        public override bool TryCalculateValues(object prevData)
        {
            curveJson = null;
            markerName = null;
            degreeChange = 20;
            bezierInfo = null;

            foreach (var f in Fields)
            {
                var fieldResult = f.GetValue();
                if (!fieldResult.Success)
                    return FailurePoint_NoMsg();

                switch (f.Name)
                {
                    case "markerName": markerName = (string)fieldResult.Result; break;
                    case "curve": curveJson = (string)fieldResult.Result; break;
                    default: throw new NotSupportedException();
                }
            }

            bezierInfo = ParseBezierJSON(curveJson);
            if (bezierInfo == null)
                return WarningPoint("No curve data found", "Open the curve editor and design a curve");

            return true;
        }

        public override SandboxLib.Foundations.Err<object> GetValue()
        {
            TryCalculateValues(null);

            return new Err<object>(this);
        }

        public BlendCurveData GetBlendCurveData(PatternRunContext context)
        {
            // No curve or no marker name means there is nothing to blend, so null is returned
            // without an error.
            if (bezierInfo == null || string.IsNullOrWhiteSpace(markerName))
                return null;

            // The spline's allocations go to the current layer rather than to this block.
            SplineDefinition sourceSpline = bezierInfo.ToSpline(context.layer);

            int index;
            // For an index marker such as ":3", ParseMarker also returns the number in index.
            MarkerType markerType = RouteCurveData.ParseMarker(markerName, out index);

            // Special case for an 'end' marker with a custom name
            if (markerType == MarkerType.Custom && markerName == context.lastEndMarker)
                markerType = MarkerType.End;


            // Find the marker position
            int numPointsToCenter = -1;

            switch (markerType)
            {
                case MarkerType.Start: // Not applicable here as we haven't generated any points yet.
                    BProject.Instance.DispatchError(
                        new Models.Blocks.BlockErrorItem(this, Models.Blocks.BlockErrorType.Warning, ":start marker is not supported here"));
                    return null;

                // Center is half the points remaining from the seek position across all remaining
                // sections; 9 remaining gives 4, so the marker is the fifth point walked. One or
                // zero remaining points gives 0, and no blend.
                case MarkerType.Center:
                    numPointsToCenter = GetPointCountToEnd(context, context.seekPosition) / 2;
                    if (numPointsToCenter == 0)
                        return null; // Zero hard points - there is no curve to blend.

                    break;

                case MarkerType.Index:
                    // The index counts points walked from the seek position, so 3 marks the point
                    // three steps past it.
                    if (index <= 0) // 0 is start and not relevant
                    {
                        BProject.Instance.DispatchError(
                            new Models.Blocks.BlockErrorItem(this, Models.Blocks.BlockErrorType.Warning, ":0 marker is not supported here"));
                        return null;
                    }
                    break;

                case MarkerType.End:
                    // nothing to do here
                    break;
            }

            // Percentages along the source spline are set before it is resampled below.
            SplineDefinition.CalculatePercentages(sourceSpline.Points);

            bool foundMarker = false;

            int seekPosition = context.seekPosition;
            int addedPointsCount = 0;

            List<int> sectionsSampleCounts = new List<int>();

            int totalAddPointCount = 0;

            // Walks the sections from the current one, counting points up to and including the
            // marker point. The seek position applies only to the first section.
            for (int index2 = context.currentSectionIndex; index2 < context.sections.Count; index2++)
            {
                var section = context.sections[index2];

                int thisAddedPoints = 0;
                List<SplinePoint> path = section.posCurve;

                while (seekPosition < path.Count)
                {
                    var point = path.ElementAtOrDefault(seekPosition);

                    totalAddPointCount++;
                    thisAddedPoints++;

                    switch (markerType)
                    {
                        case MarkerType.Center:
                            if (addedPointsCount == numPointsToCenter)
                                foundMarker = true;
                            break;

                        case MarkerType.Custom:
                            // A custom marker matches any point whose marker name contains the
                            // given name as a substring.
                            if (point.HasMarkers && point.MarkerName.Contains(markerName))
                                foundMarker = true;
                            break;

                        case MarkerType.Index:
                            if (addedPointsCount == index)
                                foundMarker = true;
                            break;

                        case MarkerType.End:
                            // We handle this outside of the whole sections loop
                            break;
                    }

                    if (foundMarker)
                        break;

                    seekPosition++;
                    addedPointsCount++;
                }

                // Records each covered section's point count. Example: seek 2 in a 5-point
                // section, then the marker at position 3 of the next, gives counts [3, 4] and a
                // total of 7.
                sectionsSampleCounts.Add(thisAddedPoints);
                if (foundMarker)
                    break;

                seekPosition = 0; // Reset so we don't skip a point on next line
            }

            // An end marker never sets foundMarker, so it takes every remaining point; any other
            // kind that was not found is reported and gives null.
            if (!foundMarker && markerType != MarkerType.End)
            {
                BProject.Instance.DispatchError(
                    new Models.Blocks.BlockErrorItem(this, Models.Blocks.BlockErrorType.Warning,
                    $"Unable to find marker '{markerName}'.",
                    "Check the marker actually exists"));
                return null;
            }

            RouteCurve curveDef = new RouteCurve(sourceSpline, new XYZCommand("XYZ"), MathHelper.ToRadians(degreeChange), SampleType.Distributed, 10);

            // Each sampled point carries a Percent along the whole curve, which the split below
            // compares against the section boundaries.
            var curvePoints = curveDef.GetPoints(context.layer, null, context.GetRadianAngle(curveDef.RadiansChange), false);

            List<List<SplinePoint>> listListPoints = new List<List<SplinePoint>>();

            int curvePointIndex = 0, sectionPointIndex = 0;

            SplinePoint lastFirstPoint = null;

            // Produces one list of curve points per covered section, in section order.
            for (int sectionIndex = 0; sectionIndex < sectionsSampleCounts.Count; sectionIndex++)
            {
                bool lastSection = sectionIndex == sectionsSampleCounts.Count - 1;



                int sampleCount = sectionsSampleCounts[sectionIndex];
                sectionPointIndex += sampleCount;

                // A section's boundary is its cumulative share of points, plus one for non-last
                // sections so that the joint point is shared. With counts [3, 4] and total 7,
                // section 0 ends at 4/7 ≈ 0.571 and the last at 7/7 = 1.
                float nextPointPercent = (sectionPointIndex + (lastSection ? 0 : 1)) / (float)totalAddPointCount;

                // Non-last sections take one extra sample: the joint point that also starts the
                // next section.
                if (!lastSection)
                    sampleCount++;

                // A section with a single sample, possible only for the last one, gets no curve
                // points and no splice.
                bool firstPoint = sampleCount == 1;

                List<SplinePoint> splinePointsList = new List<SplinePoint>();

                // The previous section's final point opens this list, so adjacent lists join at
                // the same point.
                if (lastFirstPoint != null)
                {
                    splinePointsList.Add(lastFirstPoint);
                    lastFirstPoint = null;
                }

                if (!firstPoint)
                {
                    while (curvePointIndex < curvePoints.Count)
                    {
                        SplinePoint curvePoint = curvePoints[curvePointIndex];

                        // This curve point is before the point we need
                        if (curvePoint.Percent < nextPointPercent)
                        {
                            splinePointsList.Add(curvePoint);
                            curvePointIndex++;
                        }
                        // This curve point is exactly what we need
                        else if (curvePoint.Percent == nextPointPercent)
                        {
                            splinePointsList.Add(curvePoint);
                            curvePointIndex++;
                            break;
                        }
                        // This curve point is above what we need, so we need to take the one before it
                        // i.e. this marks an even point between the last and current
                        else
                        {
                            SplinePoint last = curvePoints[curvePointIndex - 1];
                            float lastToCurrentPercentDiff = curvePoint.Percent - last.Percent;
                            float lastToNextPercentDiff = nextPointPercent - last.Percent;

                            // Places a point at the boundary between the two samples; with last at
                            // 0.5, current at 0.6 and boundary 0.571, the fraction is 0.71.
                            Vector3 fixedPos = Vector3Ext.InterpolatePosition(last.Position, curvePoint.Position, lastToNextPercentDiff / lastToCurrentPercentDiff);
                            splinePointsList.Add(last.With(last.Owner, Position: fixedPos));
                            break;
                        }
                    }

                    // Kept to open the next section's list.
                    lastFirstPoint = splinePointsList.Last();
                }

                if (!firstPoint)
                {
                    var thisSectionPoints = context.sections[sectionIndex].GetDistinctLists(lastSection ? null : context.sections[sectionIndex + 1]);
                    var thisSectionPointsStripped = thisSectionPoints.ToList();

                    // Only the first section starts at the context seek position. The last section
                    // strips exactly its sample count; others strip to the end of their first
                    // list.
                    int stripSeekPointStart = sectionIndex == 0 ? context.seekPosition : 0;
                    int stripSeekPointCount = (sectionIndex == sectionsSampleCounts.Count - 1) ? sampleCount : thisSectionPoints[0].Count - stripSeekPointStart;

                    // We need to adjust this to the point previous to the lastFirstPoint not stomp on it

                    float? endPercentMarker = lastFirstPoint?.Percent;

                    for (int i = 0; i < thisSectionPointsStripped.Count; i++)
                    {
                        // Lists whose length already equals sampleCount are kept as the same
                        // objects; the paste-back step relies on that identity.
                        if (thisSectionPointsStripped[i].Count != sampleCount)
                            thisSectionPointsStripped[i] = thisSectionPointsStripped[i].GetRange(stripSeekPointStart, stripSeekPointCount);

                        SplineDefinition.CalculatePercentages(thisSectionPointsStripped[i]);
                    }

                    SplineDefinition.CalculatePercentages(splinePointsList);

                    thisSectionPointsStripped.Add(splinePointsList);
                    // The curve list joins the section lists so FillOutPoints can bring them to
                    // matching counts; a failure is reported and gives null.
                    if (!PatternRunContext.FillOutPoints(thisSectionPointsStripped))
                    {
                        BProject.Instance.DispatchError(
                           new Models.Blocks.BlockErrorItem(this, Models.Blocks.BlockErrorType.Warning,
                           "Blend internal failure - Unable to fill out point counts"));
                        return null;
                    }

                    // For a non-last section, the joint point is taken off every section list and
                    // off the curve list after its percent is set to 0. The strip count shrinks by
                    // one to match.
                    if (!lastSection)
                    {
                        // We need to remove the last from thisSection and rename it to the first point in the next
                        for (int thisListIndex = 0; thisListIndex < thisSectionPoints.Count; thisListIndex++)
                        {
                            int lastPointIndex = thisSectionPoints[thisListIndex].Count - 1;
                            thisSectionPoints[thisListIndex][lastPointIndex].MutatePercent(0);
                            thisSectionPoints[thisListIndex].RemoveAt(lastPointIndex);
                        }
                        splinePointsList.RemoveAt(splinePointsList.Count - 1);
                        stripSeekPointCount--;
                    }

                    // Paste it back in, change 'thisSectionPoints' as it's a copy
                    for (int thisListIndex = 0; thisListIndex < thisSectionPoints.Count; thisListIndex++)
                    {
                        // Only lists that were cut into new copies are pasted over the stripped
                        // range; lists kept as the same objects were already changed in place.
                        if (!object.ReferenceEquals(thisSectionPointsStripped[thisListIndex], thisSectionPoints[thisListIndex]))
                        {
                            thisSectionPoints[thisListIndex].RemoveRange(stripSeekPointStart, stripSeekPointCount);
                            thisSectionPoints[thisListIndex].InsertRange(stripSeekPointStart, thisSectionPointsStripped[thisListIndex]);
                        }

                        SplineDefinition.CalculatePercentages(thisSectionPoints[thisListIndex]);
                    }


                    // The percent recalculation replaced the joint point's whole-curve percent, so
                    // it is restored before the point opens the next list.
                    if (lastFirstPoint != null)
                        lastFirstPoint.MutatePercent(endPercentMarker.Value);
                }

                listListPoints.Add(splinePointsList);
            }

            return new BlendCurveData(listListPoints);
        }
        /// <summary>
        /// Counts points from startSeekPosition in the current section through the end of every
        /// later section; seek 2 in a 5-point section followed by a 4-point section gives 7.
        /// </summary>
        int GetPointCountToEnd(PatternRunContext context, int startSeekPosition)
        {
            int addPointCount = 0;
            int seekPosition = startSeekPosition;
            for (int sectionIndex = context.currentSectionIndex; sectionIndex < context.sections.Count; sectionIndex++)
            {
                var section = context.sections[sectionIndex];
                while (seekPosition < section.posCurve.Count)
                {
                    addPointCount++;
                    seekPosition++;
                }
                seekPosition = 0;
            }

            return addPointCount;
        }
    }
}
