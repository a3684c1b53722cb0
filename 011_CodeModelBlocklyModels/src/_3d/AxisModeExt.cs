/*
 * Tests AxisMode flags: true only when every bit of flag is set.
 */
namespace CodeModel.Blockly.Models._3d {
    public static class AxisModeExt {
        public static bool Has(this AxisMode instance, AxisMode flag) {
            return (instance & flag) == flag;
        }
    }
}
