/*
 * Holds extra data for a face: an AdjMeshSegment and a linked-list node of an AdjMeshPoint, both
 * fixed at construction.
 */
using System.Collections.Generic;

namespace CodeModel.Blockly.Models {
    public class AdjMeshFaceAdditionalInfo {
        public readonly AdjMeshSegment Segment;
        public readonly LinkedListNode<AdjMeshPoint> Point1;

        public AdjMeshFaceAdditionalInfo(AdjMeshSegment segment, LinkedListNode<AdjMeshPoint> point1) {
            Segment = segment;
            Point1 = point1;
        }
    }
}
