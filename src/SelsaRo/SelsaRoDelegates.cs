using System;
using System.Collections;

namespace SelsaRo
{
  /// <summary>
  /// The updaters that RalneRio programs hand to RalneRioSync, called when another program
  /// broadcasts a change.
  /// </summary>
  public delegate void UpdateActiveMetadata(ArrayList activeMetadata);

  public delegate void Update3DDisplayType(int newSelection);

  public delegate void UpdateDemosaicType(int newSelection);
}
