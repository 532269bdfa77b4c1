/*
 * Declares one enum of seven named values and no other code.
 */
namespace SydeVan;

internal enum Look { Primary, Ghost, Caption, Close, Community, Seal, Link }
