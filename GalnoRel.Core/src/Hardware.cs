/*
 * Declares three media formats and the three vendor values of MockPaymentVendor.
 */
namespace GalnoRel.Core;

public enum MediaKind { Jpeg, Gif, Mp4 }

public enum MockPaymentVendor { Generic, Qibixx, Nayax }
