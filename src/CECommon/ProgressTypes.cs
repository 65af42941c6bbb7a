/*
 * Severity of a progress message: information or error.
 */
namespace CECommon;

public enum ProgressTypes { Information, Error }
