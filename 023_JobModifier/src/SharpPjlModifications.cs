/*
 * Builds PJL header edits for one vendor from a print request. User, account and job-name fields
 * come first, then the binding, stapling, punching and folding options mapped to vendor keys, and
 * last a saddle-stapling combination. The constructor passes the shared Modifications list through
 * each Apply step in a fixed order. Because of this, keys such as BINDING, JOBSTAPLE,
 * STAPLEOPTION, JOBBUNDLE and OUTFACEMODE can be recorded more than once, always in call order.
 * All edits are inserted before "@PJL ENTER".
 */
using System.Collections.Generic;
using Contracts;

namespace JobModifier
{
    class SharpPjlModifications : IHeaderModificationGroup
    {
        /// <summary>
        /// The job title is cut to 9 characters for the JOB NAME line and for both JOBNAME keys.
        /// </summary>
        public const int JobTitleMaxlength = 9;
        /// <summary>
        /// This fixed constant is written into both PCNAME and PCNAMEW.
        /// </summary>
        const string pcName = "SafeQ";
        public List<HeaderModification> Modifications { get; }
        public string InsertionLinePrefix => "@PJL ENTER";

        public SharpPjlModifications(PrintRequest printRequest)
        {
            Modifications = new List<HeaderModification>();
            // ApplyBinding runs before ApplyPunching, so a BINDING taken from the punch side is
            // recorded after the one from the binding option. ApplySpecificCombinations runs last,
            // so its values follow those from stapling and folding.
            ApplyBasicModification(printRequest, Modifications);
            ApplyBinding(printRequest.PrintJob.FinishingOptions.Binding, Modifications);
            ApplyStapling(printRequest.PrintJob.FinishingOptions.Stapling, Modifications);
            ApplyPunching(printRequest.PrintJob.FinishingOptions.Punching, Modifications);
            ApplyFolding(printRequest.PrintJob.FinishingOptions.Folding, Modifications);
            ApplySpecificCombinations(printRequest.PrintJob.FinishingOptions, Modifications);
        }

        /// <summary>
        /// Replaces each control character with a space and each double quote with a single quote.
        /// Null or empty input is returned unchanged.
        /// </summary>
        private static string PjlText(string value)
        {
            if (string.IsNullOrEmpty(value)) return value;
            var chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (char.IsControl(chars[i])) chars[i] = ' ';
                else if (chars[i] == '"') chars[i] = '\'';
            }
            return new string(chars);
        }

        void ApplyBasicModification(PrintRequest printRequest, List<HeaderModification> modifications)
        {
            var truncatedJobTitle = printRequest.PrintJob.GetTruncatedJobTitle(JobTitleMaxlength);
            // Unlike most patterns in this project, this one has no ^ anchor. The whole line is
            // rebuilt with the cleaned, truncated title in quotes.
            modifications.Replace(
                "@PJL\\s+JOB\\s+NAME", $"@PJL JOB NAME=\"{PjlText(truncatedJobTitle)}\"", true);
            // The USERNAME keys take the display name, while the PCLOGINID and ACCOUNTLOGIN keys
            // below take the login user name.
            modifications.ReplaceQuotedValue(
                "USERNAMEW", printRequest.User.DisplayName, true);
            modifications.ReplaceQuotedValue(
                "USERNAME", printRequest.User.DisplayName, true);
            modifications.ReplaceQuotedValue(
                "PCLOGINID", printRequest.User.UserName, true);
            modifications.ReplaceQuotedValue(
                "PCLOGINIDW", printRequest.User.UserName, true);
            modifications.ReplaceQuotedValue(
                "PCNAME", pcName, true);
            modifications.ReplaceQuotedValue(
                "PCNAMEW", pcName, true);
            modifications.ReplaceQuotedValue(
                "JOBNAMEW", truncatedJobTitle, true);
            modifications.ReplaceQuotedValue(
                "JOBNAME", truncatedJobTitle, true);
            modifications.ReplaceValue(
                "ASTYPE", "PL", true);
            modifications.ReplaceQuotedValue(
                "ACCOUNTLOGIN", printRequest.User.UserName, true);
            modifications.ReplaceQuotedValue(
                "ACCOUNTLOGINW", printRequest.User.UserName, true);
        }

        void ApplyBinding(Binding binding, List<HeaderModification> modifications)
        {
            // Only these five values record a BINDING edit; Unset and any other value add nothing.
            switch (binding)
            {
                case Binding.Top:
                    modifications.ReplaceValue(
                        "BINDING", "UPPEREDGE", true);
                    break;
                case Binding.Left:
                    modifications.ReplaceValue(
                        "BINDING", "LEFTEDGE", true);
                    break;
                case Binding.Right:
                    modifications.ReplaceValue(
                        "BINDING", "RIGHTEDGE", true);
                    break;
                case Binding.LongEdge:
                    modifications.ReplaceValue(
                        "BINDING", "LONGEDGE", true);
                    break;
                case Binding.ShortEdge:
                    modifications.ReplaceValue(
                        "BINDING", "SHORTEDGE", true);
                    break;
            }
        }

        void ApplyStapling(Stapling stapling, List<HeaderModification> modifications)
        {
            // Only three stapling values are handled. Each one sets JOBSTAPLE, STAPLEOPTION,
            // FINISH=STAPLE and JOBOFFSET=OFF. Other values, such as TopRightOneStaple, record
            // nothing here but can still trigger ApplySpecificCombinations.
            switch (stapling)
            {
                case Stapling.TopLeftOneStaple:
                    modifications.ReplaceValue(
                        "JOBSTAPLE", "STAPLELEFT", true);
                    modifications.ReplaceValue(
                        "STAPLEOPTION", "ONE", true);
                    modifications.ReplaceValue(
                        "FINISH", "STAPLE", true);
                    modifications.ReplaceValue(
                        "JOBOFFSET", "OFF", true);
                    break;
                case Stapling.LeftTwoStaples:
                    modifications.ReplaceValue(
                        "JOBSTAPLE", "STAPLEBOTH", true);
                    modifications.ReplaceValue(
                        "STAPLEOPTION", "TWO", true);
                    modifications.ReplaceValue(
                        "FINISH", "STAPLE", true);
                    modifications.ReplaceValue(
                        "JOBOFFSET", "OFF", true);
                    break;
                case Stapling.TopTwoStaples:
                    // Top two staples reuse STAPLELEFT and differ from the top-left single staple
                    // only in STAPLEOPTION=TWO.
                    modifications.ReplaceValue(
                        "JOBSTAPLE", "STAPLELEFT", true);
                    modifications.ReplaceValue(
                        "STAPLEOPTION", "TWO", true);
                    modifications.ReplaceValue(
                        "FINISH", "STAPLE", true);
                    modifications.ReplaceValue(
                        "JOBOFFSET", "OFF", true);
                    break;
            }
        }

        void ApplyPunching(Punching punching, List<HeaderModification> modifications)
        {
            // Unset records neither PUNCH nor PUNCH-NUMBER nor a binding.
            if (punching == Punching.Unset)
            {
                return;
            }

            // PUNCH=ON is recorded for every non-Unset value, even one that no case below matches.
            modifications.ReplaceValue(
                "PUNCH", "ON", true);

            switch (punching)
            {
                case Punching.LeftTwoHoles:
                case Punching.RightTwoHoles:
                case Punching.TopTwoHoles:
                    modifications.ReplaceValue(
                        "PUNCH-NUMBER", "TWO", true);
                    // The hole count picks PUNCH-NUMBER, and the punch side also sets BINDING. For
                    // example, TopThreeHoles records PUNCH-NUMBER=THREE and then
                    // BINDING=UPPEREDGE.
                    ApplyBinding(punching, modifications);
                    break;

                case Punching.LeftThreeHoles:
                case Punching.RightThreeHoles:
                case Punching.TopThreeHoles:
                    modifications.ReplaceValue(
                        "PUNCH-NUMBER", "THREE", true);
                    ApplyBinding(punching, modifications);
                    break;

                case Punching.LeftFourHoles:
                case Punching.RightFourHoles:
                case Punching.TopFourHoles:
                    modifications.ReplaceValue(
                        "PUNCH-NUMBER", "FOUR", true);
                    ApplyBinding(punching, modifications);
                    break;
            }
        }

        /// <summary>
        /// This overload maps the side of the punch holes to a Binding value and reuses the Binding
        /// overload, so the edge names stay in one place.
        /// </summary>
        void ApplyBinding(Punching punching, List<HeaderModification> modifications)
        {
            switch (punching)
            {
                case Punching.LeftTwoHoles:
                case Punching.LeftThreeHoles:
                case Punching.LeftFourHoles:
                    ApplyBinding(Binding.Left, modifications);
                    break;
                case Punching.RightTwoHoles:
                case Punching.RightThreeHoles:
                case Punching.RightFourHoles:
                    ApplyBinding(Binding.Right, modifications);
                    break;
                case Punching.TopTwoHoles:
                case Punching.TopThreeHoles:
                case Punching.TopFourHoles:
                    ApplyBinding(Binding.Top, modifications);
                    break;
            }
        }

        void ApplyFolding(Folding folding, List<HeaderModification> modifications)
        {
            // Here FOLD is written as a quoted value holding a fold code, and JOBBUNDLE is set to
            // match. Any other folding value records nothing.
            switch (folding)
            {
                case Folding.InHalf:
                    modifications.ReplaceQuotedValue(
                        "FOLD", "#1%1", true);
                    modifications.ReplaceValue(
                        "JOBBUNDLE", "OFF", true);
                    break;

                case Folding.InHalfAllTogether:
                    // The all-together half fold clears the quoted FOLD value and turns bundling
                    // on, printing inside and face down.
                    modifications.ReplaceQuotedValue(
                        "FOLD", string.Empty, true);
                    modifications.ReplaceValue(
                        "JOBBUNDLE", "ON", true);
                    modifications.ReplaceValue(
                        "JOBBUNDLEPRINTSIDE", "INSIDE", true);
                    modifications.ReplaceValue(
                        "OUTFACEMODE", "FACEDOWN", true);
                    break;

                case Folding.Letter:
                    modifications.ReplaceQuotedValue(
                        "FOLD", "#2%0$1", true);
                    modifications.ReplaceValue(
                        "JOBBUNDLE", "OFF", true);
                    break;

                case Folding.ZShaped:
                    modifications.ReplaceQuotedValue(
                        "FOLD", "#0", true);
                    modifications.ReplaceValue(
                        "JOBBUNDLE", "OFF", true);
                    modifications.ReplaceValue
                        ("OUTFACEMODE", "FACEDOWN", true);
                    break;
            }
        }

        void ApplySpecificCombinations(FinishingOptions finishingOptions,
            List<HeaderModification> modifications)
        {
            // Applies when an all-together half fold meets any stapling value. For example, with
            // InHalfAllTogether and LeftTwoStaples, ApplyStapling has already recorded
            // JOBSTAPLE=STAPLEBOTH, and this block then records JOBSTAPLE=SADDLE with
            // STAPLEOPTION=TWO after it.
            if (finishingOptions.Folding == Folding.InHalfAllTogether && finishingOptions.Stapling != Stapling.Unset)
            {
                // In this block FOLD is set through ReplaceValue with an empty value, while
                // ApplyFolding uses ReplaceQuotedValue for the same key.
                modifications.ReplaceValue(
                    "FOLD", string.Empty, true);
                modifications.ReplaceValue(
                    "JOBBUNDLE", "ON", true);
                modifications.ReplaceValue(
                    "JOBBUNDLEPRINTSIDE", "INSIDE", true);
                modifications.ReplaceValue(
                    "OUTFACEMODE", "FACEDOWN", true);
                modifications.ReplaceValue(
                    "JOBSTAPLE", "SADDLE", true);
                modifications.ReplaceValue(
                    "STAPLEOPTION", "TWO", true);
                modifications.ReplaceValue(
                    "JOBOFFSET", "OFF", true);
            }
        }
    }
}
