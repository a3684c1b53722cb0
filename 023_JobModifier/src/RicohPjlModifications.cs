using Contracts;
using System;
using System.Collections.Generic;

namespace JobModifier
{
    class RicohPjlModifications : IHeaderModificationGroup
    {
        public List<HeaderModification> Modifications { get; }
        public string InsertionLinePrefix => "@PJL ENTER";

        public RicohPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            Modifications.ReplaceQuotedValue(
                "USERCODE", printRequest.PrintJob.VendorSpecifics.RicohUserCode, true);
            FinishingOptions finishingOptions = printRequest.PrintJob.FinishingOptions;

            ApplyStapling(finishingOptions.Stapling);
            ApplyPunching(finishingOptions.Punching);
            ApplyFolding(finishingOptions.Folding);
            ApplyBinding(finishingOptions.Binding);
        }

        void ApplyStapling(Stapling stapling)
        {
            switch (stapling)
            {
                case Stapling.Left:
                    Modifications.ReplaceValue(
                        "STAPLE", "LEFTTOP", true);
                    break;
                case Stapling.Right:
                    Modifications.ReplaceValue(
                        "STAPLE", "RIGHTTOP", true);
                    break;
                case Stapling.LeftTwo:
                    Modifications.ReplaceValue(
                        "STAPLE", "LEFT2PORT", true);
                    break;
                case Stapling.RightTwo:
                    Modifications.ReplaceValue(
                        "STAPLE", "RIGHT2PORT", true);
                    break;
                case Stapling.TopTwo:
                    Modifications.ReplaceValue(
                        "STAPLE", "TOP2PORT", true);
                    break;
            }
        }

        void ApplyPunching(Punching punching)
        {
            if (punching == Punching.None)
            {
                return;
            }

            Modifications.ReplaceValue(
                "PUNCH", GetPunchingPosition(punching), true);
            Modifications.ReplaceValue(
                "PUNCHHOLE", GetPunchingHoles(punching), true);
        }

        string GetPunchingPosition(Punching punching)
        {
            switch (punching)
            {
                case Punching.Left2Holes:
                case Punching.Left3Holes:
                case Punching.Left4Holes:
                    return "LEFTPORT";
                case Punching.Right2Holes:
                case Punching.Right3Holes:
                case Punching.Right4Holes:
                    return "RIGHTPORT";
                case Punching.Top2Holes:
                case Punching.Top3Holes:
                case Punching.Top4Holes:
                    return "TOPPORT";
            }
            return "";
        }

        string GetPunchingHoles(Punching punching)
        {
            switch (punching)
            {
                case Punching.Left2Holes:
                case Punching.Right2Holes:
                case Punching.Top2Holes:
                    return "JP2";
                case Punching.Left3Holes:
                case Punching.Right3Holes:
                case Punching.Top3Holes:
                    return "JP3";
                case Punching.Left4Holes:
                case Punching.Right4Holes:
                case Punching.Top4Holes:
                    return "EU4";
            }
            return "";
        }

        void ApplyFolding(Folding folding)
        {
            switch (folding)
            {
                case Folding.CFolding:
                    Modifications.ReplaceValue(
                        "FOLDOPENSIDE", "TOP", true);
                    Modifications.ReplaceValue(
                        "FOLD", "TWO @PJL\nSET FOLD=OUTSIDE2", true);
                    break;
                case Folding.ZFolding:
                    Modifications.ReplaceValue(
                        "FOLDOPENSIDE", "TOP", true);
                    Modifications.ReplaceValue(
                        "PILINGFOLD", "ON", true);
                    Modifications.ReplaceValue(
                        "FOLD", "TWO @PJL\nSET FOLD=SUPERIMPOSE2", true);
                    break;
                case Folding.TriFolding:
                    Modifications.ReplaceValue(
                        "FOLDOPENSIDE", "TOP", true);
                    Modifications.ReplaceValue(
                        "FOLD", "INSIDE3", true);
                    break;
                case Folding.PuzzleFolding:
                    Modifications.ReplaceValue(
                        "FOLD", "ZRIGHT", true);
                    break;
            }
        }

        void ApplyBinding(Binding binding)
        {
            if (binding != Binding.None)
            {
                Modifications.ReplaceValue("BINDING", binding.ToString().ToUpperInvariant(), true);
            }
        }
    }
}
