namespace Quatetec.Forms {

/// <summary>
/// Which buttons a form shows: OK and Cancel, or a single Close.
/// </summary>
public enum FormMode {
  OkCancel,
  Close
};

} // namespace Quatetec.Forms
