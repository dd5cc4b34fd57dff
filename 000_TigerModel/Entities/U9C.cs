/*
 * Empty input types in a namespace of their own.
 */
namespace Tiger.Model.Entitys.MES.U9C;

public class BarcodeCreateInput { }
public class BarcodeCreateByAssignQtyInput { }
public class RcvRptDocCreateInput { }
