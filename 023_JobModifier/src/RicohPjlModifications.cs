/*
 * Turns a print request into PJL header edits for one vendor and records them in Modifications,
 * which is inserted before the "@PJL ENTER" line. The constructor first sets a quoted USERCODE
 * when vendor-specific data is present. It then maps the stapling, punching, folding and binding
 * options to PJL keys and values, in that order. Each Apply method only appends to the shared
 * list, so options that are Unset or missing from a switch add nothing.
 */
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
            // Only the presence of VendorSpecifics is checked here; the user code inside it is
            // passed on as it is.
            if (printRequest.PrintJob.VendorSpecifics != null)
                Modifications.ReplaceQuotedValue(
                    "USERCODE", printRequest.PrintJob.VendorSpecifics.RicohUserCode, true);
            FinishingOptions finishingOptions = printRequest.PrintJob.FinishingOptions;

            // These calls fill the list in this order, so stapling entries always come before
            // punching, folding and binding entries.
            ApplyStapling(finishingOptions.Stapling);
            ApplyPunching(finishingOptions.Punching);
            ApplyFolding(finishingOptions.Folding);
            ApplyBinding(finishingOptions.Binding);
        }

        void ApplyStapling(Stapling stapling)
        {
            // Stapling values not listed here, including Unset, record no STAPLE edit.
            switch (stapling)
            {
                case Stapling.TopLeftOneStaple:
                    Modifications.ReplaceValue(
                        "STAPLE", "LEFTTOP", true);
                    break;
                case Stapling.TopRightOneStaple:
                    Modifications.ReplaceValue(
                        "STAPLE", "RIGHTTOP", true);
                    break;
                case Stapling.LeftTwoStaples:
                    Modifications.ReplaceValue(
                        "STAPLE", "LEFT2PORT", true);
                    break;
                case Stapling.RightTwoStaples:
                    Modifications.ReplaceValue(
                        "STAPLE", "RIGHT2PORT", true);
                    break;
                case Stapling.TopTwoStaples:
                    Modifications.ReplaceValue(
                        "STAPLE", "TOP2PORT", true);
                    break;
            }
        }

        void ApplyPunching(Punching punching)
        {
            // Without this early return, Unset would record PUNCH and PUNCHHOLE with empty values
            // from the lookups below.
            if (punching == Punching.Unset)
            {
                return;
            }

            // Position and hole count come from two separate lookups. For example, RightThreeHoles
            // records PUNCH=RIGHTPORT and PUNCHHOLE=JP3.
            Modifications.ReplaceValue(
                "PUNCH", GetPunchingPosition(punching), true);
            Modifications.ReplaceValue(
                "PUNCHHOLE", GetPunchingHoles(punching), true);
        }

        string GetPunchingPosition(Punching punching)
        {
            switch (punching)
            {
                case Punching.LeftTwoHoles:
                case Punching.LeftThreeHoles:
                case Punching.LeftFourHoles:
                    return "LEFTPORT";
                case Punching.RightTwoHoles:
                case Punching.RightThreeHoles:
                case Punching.RightFourHoles:
                    return "RIGHTPORT";
                case Punching.TopTwoHoles:
                case Punching.TopThreeHoles:
                case Punching.TopFourHoles:
                    return "TOPPORT";
            }
            // A punching value matched by no case yields an empty string.
            return "";
        }

        string GetPunchingHoles(Punching punching)
        {
            switch (punching)
            {
                case Punching.LeftTwoHoles:
                case Punching.RightTwoHoles:
                case Punching.TopTwoHoles:
                    return "JP2";
                case Punching.LeftThreeHoles:
                case Punching.RightThreeHoles:
                case Punching.TopThreeHoles:
                    return "JP3";
                case Punching.LeftFourHoles:
                case Punching.RightFourHoles:
                case Punching.TopFourHoles:
                    return "EU4";
            }
            // A punching value matched by no case yields an empty string.
            return "";
        }

        void ApplyFolding(Folding folding)
        {
            // The two half-fold cases also append a complete "@PJL SET FOLD=..." line through Add.
            // Letter and ZShaped only replace values, and any other folding value adds nothing.
            switch (folding)
            {
                case Folding.InHalf:
                    Modifications.ReplaceValue(
                        "FOLDOPENSIDE", "TOP", true);
                    Modifications.ReplaceValue(
                        "FOLD", "TWO", true);
                    Modifications.Add("@PJL SET FOLD=OUTSIDE2");
                    break;
                case Folding.InHalfAllTogether:
                    Modifications.ReplaceValue(
                        "FOLDOPENSIDE", "TOP", true);
                    Modifications.ReplaceValue(
                        "PILINGFOLD", "ON", true);
                    Modifications.ReplaceValue(
                        "FOLD", "TWO", true);
                    Modifications.Add("@PJL SET FOLD=SUPERIMPOSE2");
                    break;
                case Folding.Letter:
                    Modifications.ReplaceValue(
                        "FOLDOPENSIDE", "TOP", true);
                    Modifications.ReplaceValue(
                        "FOLD", "INSIDE3", true);
                    break;
                case Folding.ZShaped:
                    Modifications.ReplaceValue(
                        "FOLD", "ZRIGHT", true);
                    break;
            }
        }

        void ApplyBinding(Binding binding)
        {
            if (binding != Binding.Unset)
            {
                // The enum name is upper-cased and used as the value, so Binding.LongEdge becomes
                // "LONGEDGE".
                Modifications.ReplaceValue("BINDING", binding.ToString().ToUpperInvariant(), true);
            }
        }
    }
}
