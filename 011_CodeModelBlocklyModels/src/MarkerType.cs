/*
 * Selects a marker position: custom, start, center, end, or by index.
 */
using System;

namespace CodeModel.Blockly.Models
{
  public enum MarkerType
  {
    Custom, 
    Start, 
    Center, 
    End,
    Index
  }
}
